namespace DravaZo.Integrations
{
    /// <summary>
    /// Message types a custom activity declares; the values are those of the workflow message types.
    /// </summary>
    public enum TypeOfMessages
    {
        Unknown,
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
}
