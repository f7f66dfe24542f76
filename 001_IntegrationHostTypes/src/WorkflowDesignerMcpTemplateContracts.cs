/*
 * Defines template formats, disclosure states, slot kinds, edit location kinds and the value
 * sources for edits. It also defines formatter families, kinds and actions, and the size and count
 * limits for template work. The limits are compile-time constants, so builds that read them carry
 * the numbers inside.
 */
namespace IntegrationHost.Types
{
    /// <summary>
    /// Formats are numbered from 1; 0 names no format.
    /// </summary>
    public enum WorkflowDesignerMcpTemplateFormat
    {
        Hl7V2 = 1,
        Json = 2,
        Xml = 3,
        PlainText = 4,
        Sql = 5,
        Csv = 6
    }

    public enum WorkflowDesignerMcpTemplateDisclosureState
    {
        MetadataOnly = 1,
        ContentDisclosed = 2,
        ContentTooLarge = 3
    }

    public enum WorkflowDesignerMcpTemplateSlotKind
    {
        ReceivedMessageTemplate = 1,
        MessageTemplate = 2,
        ResponseMessageTemplate = 3
    }

    public enum WorkflowDesignerMcpTemplateEditLocationKind
    {
        WholeTemplate = 1,
        Hl7Path = 2,
        JsonPointer = 3,
        XmlPath = 4,
        PlainTextRange = 5
    }

    public enum WorkflowDesignerMcpTemplateEditValueKind
    {
        SuppliedText = 1,
        SyntheticSample = 2,
        WorkflowVariable = 3,
        SourceField = 4,
        CatalogSample = 5
    }

    /// <summary>
    /// Sample ids start at 1; 0 names no sample.
    /// </summary>
    public enum WorkflowDesignerMcpTemplateSyntheticSampleId
    {
        BuiltInAdtA01 = 1,
        BuiltInOruR01 = 2
    }

    public enum WorkflowDesignerMcpTemplateVariableFormatterFamily
    {
        Encoding = 1,
        TextAndName = 2,
        Truncation = 3,
        Padding = 4,
        Remove = 5,
        Replace = 6,
        DateAndNumber = 7
    }

    /// <summary>
    /// Kinds are numbered 1 to 33 in one flat list. The family enum groups them, but nothing in
    /// these types ties a kind to its family.
    /// </summary>
    public enum WorkflowDesignerMcpTemplateVariableFormatterKind
    {
        Hl7Encode = 1,
        Hl7Decode = 2,
        Hl7QuotesEncode = 3,
        Hl7QuotesDecode = 4,
        XmlEncode = 5,
        XmlDecode = 6,
        CsvEncode = 7,
        JsonEncode = 8,
        Base64Encode = 9,
        Base64Decode = 10,
        UrlEncode = 11,
        UrlDecode = 12,
        Hl7Date = 13,
        Hl7DateTimeMinute = 14,
        Hl7DateTimeSecond = 15,
        ShortDateTime = 16,
        LongDateTime = 17,
        ShortDate = 18,
        LongDate = 19,
        IsoDateTimeSpace = 20,
        IsoDateTimeT = 21,
        Currency = 22,
        CustomDateOrNumber = 23,
        LowerCase = 24,
        UpperCase = 25,
        TitleCase = 26,
        McNameCase = 27,
        Trim = 28,
        Truncate = 29,
        TruncateWithEllipsis = 30,
        Padding = 31,
        Remove = 32,
        Replace = 33
    }

    /// <summary>
    /// Starts at 1, so a default 0 action is not one of Apply, Replace or Remove.
    /// </summary>
    public enum WorkflowDesignerMcpTemplateVariableFormatterAction
    {
        Apply = 1,
        Replace = 2,
        Remove = 3
    }

    public static class WorkflowDesignerMcpTemplateContract
    {
        public const int SampleCatalogVersion = 1;
        public const int MaximumBatchOperations = 8;
        public const int MaximumSuppliedTextVariableAuthorities = 64;
        /// <summary>
        /// 512 * 1024 = 524288 bytes, twice the 262144-byte single-template cap below.
        /// </summary>
        public const int MaximumFieldBindingBatchInputUtf8Bytes = 512 * 1024;
        /// <summary>
        /// 256 * 1024 = 262144 bytes, the same number as the trace contract's aggregate source cap.
        /// </summary>
        public const int MaximumTemplateUtf8Bytes = 256 * 1024;
        public const int MaximumTemplateSlotsPerInspection = 384;
        public const int MaximumVariableExpressionsPerInspection = 1024;
        /// <summary>
        /// Half a second, given in milliseconds.
        /// </summary>
        public const int PostCommitRevealIntervalMilliseconds = 500;
        public const int MaximumAnchorCharacters = 256;
        public const int MaximumXmlPathSteps = 16;
        public const int MaximumFormatterArgumentCharacters = 128;
        public const int MaximumCustomFormatCharacters = 64;
        /// <summary>
        /// 4 * 1024 = 4096, the same as the policy's string literal limit.
        /// </summary>
        public const int MaximumFormatterLength = 4 * 1024;
    }
}
