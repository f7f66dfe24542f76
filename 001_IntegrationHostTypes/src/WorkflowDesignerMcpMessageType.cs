/*
 * Lists message types with fixed, gapped numbers, such as Json at 11, so a value cannot be derived
 * from a member's position.
 */
namespace IntegrationHost.Types
{
    // Values mirror the public MCP schema contract exactly. Editable workflow
    // targets may not select FHIR or DICOM even though they can remain visible
    // as read-only context in a receiver file-write field.
    public enum WorkflowDesignerMcpMessageType
    {
        Hl7V2 = 1,
        Fhir = 3,
        Xml = 4,
        Csv = 5,
        Json = 11,
        Text = 13,
        Binary = 14,
        Dicom = 16
    }
}
