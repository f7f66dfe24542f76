/*
 * Lists message and path formats. Unknown is first and so the default, and only HL7V2 has a
 * Description attribute.
 */
using System.ComponentModel;

namespace DravaZo.Functions;

public enum MessageTypes
{
    Unknown,
    [Description("HL7")]
    HL7V2,
    HL7V3,
    FHIR,
    XML,
    CSV,
    SQL,
    TextWithVariables,
    HL7V2Path,
    XPath,
    CSVPath,
    JSON,
    JSONPath,
    Text,
    Binary,
    MessageStructure,
    DICOM,
    Auto,
    CDA
}
