/*
 * Gives every enumerated configuration value one numeric code, with each value family in its own
 * hundred-wide block; for example, 601 lies in 600-699 and so is a database provider code. Zero is
 * None, the unset value.
 */
namespace IntegrationHost.Types
{
    // Numeric grouping lets each enum remain independently versioned without
    // being mistaken for a mixed-type collection by source mapping.
    public enum WorkflowDesignerMcpActivityConfigurationEnumCode
    {
        None = 0,

        // Classic message types 100-199.
        MessageTypeHl7V2 = 100,
        /// <summary>
        /// Within a block, codes rise by one from the block's base, so a family's next member takes
        /// the next unused code inside its own block.
        /// </summary>
        MessageTypeFhir = 101,
        MessageTypeXml = 102,
        MessageTypeCsv = 103,
        MessageTypeJson = 104,
        MessageTypeText = 105,
        MessageTypeBinary = 106,
        MessageTypeDicom = 107,

        // Classic text encodings 200-299.
        EncodingUtf8 = 200,
        /// <summary>
        /// Encodings keep the order of the MLLP encoding enum, whose values run 1-8, so each code
        /// here is 199 plus that value: Utf7 is 8 there and 207 here.
        /// </summary>
        EncodingUtf16 = 201,
        EncodingUtf16BigEndian = 202,
        EncodingUtf32 = 203,
        EncodingUtf32BigEndian = 204,
        EncodingUsAscii = 205,
        EncodingIso88591 = 206,
        EncodingUtf7 = 207,

        // Channel authentication modes 300-399.
        AuthenticationNone = 300,
        AuthenticationBasic = 301,
        AuthenticationWindows = 302,
        AuthenticationCertificate = 303,
        AuthenticationOAuth2 = 304,

        // HTTP request methods 400-499.
        HttpPost = 400,
        HttpGet = 401,
        HttpPut = 402,
        HttpDelete = 403,

        // HTTP proxy transports 500-599.
        ProxyNone = 500,
        ProxyExplicit = 501,
        ProxySystemDefault = 502,

        // Database provider modes 600-699. Code values never repurpose.
        DatabaseSqlClient = 600,
        DatabaseOracle = 601,
        DatabaseOleDb = 602,
        DatabaseOdbc = 603,
        DatabaseSqlClientLegacy = 604,
        DatabaseMySql = 605,
        DatabasePostgreSql = 606,
        DatabaseSqlite = 607,

        // Directory iteration error modes 700-799.
        DirectoryErrorStopWorkflow = 700,
        DirectoryErrorRetry = 701,
        DirectoryErrorMoveFile = 702,
        DirectoryErrorDeleteFile = 703,

        // Service Bus endpoint and settlement modes 800-899.
        ServiceBusQueue = 800,
        ServiceBusTopic = 801,
        ServiceBusPeekLock = 802,
        ServiceBusReceiveAndDelete = 803,

        // MLLP response modes 900-999. The sender uses this code set while
        // retaining the receiver's established wire names "Wait" and "Use".
        ResponseWait = 900,
        /// <summary>
        /// ResponseUse is 901 here, but Use is 2 in the MLLP response mode enum, so converting
        /// between the two needs a mapping rather than a cast.
        /// </summary>
        ResponseUse = 901,
        ResponseNone = 902,

        // Database parameter direction modes 1000-1099. Input remains the
        // explicit default even though the source property may be absent.
        DatabaseParameterInput = 1000,
        DatabaseParameterOutput = 1001,
        DatabaseParameterInputOutput = 1002,
        DatabaseParameterReturnValue = 1003,
        /// <summary>
        /// The reference codes open a separate block at 1100, past the parameter-direction block
        /// 1000-1099.
        /// </summary>
        ReferenceAbsent = 1100,
        ReferencePresent = 1101
    }
}
