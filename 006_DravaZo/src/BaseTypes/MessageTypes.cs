using System.ComponentModel;

namespace DravaZo.BaseTypes;

/// <summary>
/// The message types custom code names; the values are those of DravaZo.Functions.MessageTypes.
/// </summary>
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
    DICOM
}
