/*
 * Lists DICOM activity message types, using the message type enum's numbers but without Fhir.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpDicomMessageType
    {
        Hl7V2 = 1,
        Xml = 4,
        Csv = 5,
        Json = 11,
        Text = 13,
        Binary = 14,
        Dicom = 16
    }
}
