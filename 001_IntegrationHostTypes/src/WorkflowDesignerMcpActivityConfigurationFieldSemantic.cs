/*
 * Gives each inspected configuration field a stable semantic code, so a field such as Port keeps
 * one number whichever activity family shows it. Codes sit in numeric blocks by area. Codes 1-3
 * are shared across families, and 1000 upward is kept for the redacted categories listed at the
 * end.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityConfigurationFieldSemantic
    {
        /// <summary>
        /// These first three codes apply across all families rather than belonging to one transport
        /// block.
        /// </summary>
        DisplayNameIntent = 1,
        MessageType = 2,
        ResponseMessageType = 3,

        // Classic MLLP transport and response settings 100-199.
        Host = 100,
        /// <summary>
        /// MLLP transport and response fields fill 100-121 with no gaps.
        /// </summary>
        Port = 101,
        UseTls = 102,
        KeepConnectionOpen = 103,
        TimeoutSeconds = 104,
        Encoding = 105,
        WaitForResponse = 106,
        UseResponse = 107,
        AuthenticationEnabled = 108,
        AuthenticationMode = 109,
        RequireClientCertificate = 110,
        UseDefaultServerCertificate = 111,
        ReturnApplicationAccept = 112,
        ReturnApplicationError = 113,
        ReturnApplicationReject = 114,
        ReturnCustomResponse = 115,
        ReturnNoResponse = 116,
        ReturnResponseFromActivity = 117,
        ResponsePriority = 118,
        ErrorResponseText = 119,
        RejectResponseText = 120,
        UseAuthenticationCertificate = 121,

        // HTTP, web-service, URL, proxy, credential, and OAuth settings 200-399.
        ServiceName = 200,
        UseIntegrationHostServiceAddress = 201,
        ExtractParameters = 202,
        ExtractUrlSections = 203,
        AddIncomingMessageToCurrentTab = 204,
        Url = 205,
        HttpMethod = 206,
        ContentType = 207,
        PreAuthenticate = 208,
        ProxyMode = 209,
        ProxyAddress = 210,
        UseDefaultCredentials = 211,
        OAuthTokenUrl = 212,
        OAuthClientIdentifier = 213,
        OAuthScope = 214,
        /// <summary>
        /// Headers, URL parameters and query parameters each take two codes, name first and then
        /// value.
        /// </summary>
        RequestHeaderName = 215,
        RequestHeaderValue = 216,
        UrlParameterName = 217,
        UrlParameterValue = 218,
        QueryParameterName = 219,
        QueryParameterValue = 220,
        /// <summary>
        /// Web-service contract and SOAP fields restart at 300 within the same 200-399 block,
        /// leaving 221-299 unused.
        /// </summary>
        ServiceDefinitionUrl = 300,
        ServiceContract = 301,
        ServiceOperation = 302,
        SoapAction = 303,
        SoapVersion = 304,
        UseManualSoapEnvelope = 305,
        PassAuthenticationInSoapHeader = 306,

        // Classic database receiver/sender settings 400-499. Parameter
        // collection and template-reference details are redacted in this tranche.
        ConnectionReference = 400,
        DataProvider = 401,
        SqlQuery = 402,
        PollingInterval = 403,
        ExecutePostProcessQuery = 404,
        PostExecutionSqlQuery = 405,
        ResponseNotAvailable = 406,
        /// <summary>
        /// These semantic numbers form a separate space from the configuration enum codes: 1000 is
        /// CustomParameterValue here but DatabaseParameterInput there, so a number must always be
        /// read together with its enum type.
        /// </summary>
        DatabaseParameterName = 407,
        DatabaseParameterValue = 408,
        DatabaseParameterDirection = 409,

        // Directory, file-writer, timer, DICOM, Service Bus, and custom-code
        // facilities and settings 500-799 plus 900.
        DirectoryPath = 500,
        FileFilter = 501,
        SearchForNewFiles = 502,
        EndAfterProcessing = 503,
        DeleteFileOnComplete = 504,
        MoveIntoDirectoryOnComplete = 505,
        CompletionDirectory = 506,
        ErrorAction = 507,
        ErrorDirectory = 508,
        LineSeparator = 509,
        TransformersNotAvailable = 510,
        MessageDivisionMode = 511,
        MessageDelimiter = 512,
        /// <summary>
        /// Directory scanner fields here run 500-512 and file-writer fields begin at 550, so the
        /// two share the 500 block.
        /// </summary>
        FilePath = 550,
        MaxRecordsPerFile = 551,
        MoveCompletedFile = 552,
        CompletedFileDestination = 553,
        FileHeader = 554,
        /// <summary>
        /// Timer fields use 600-602, and DICOM title fields use 700-702.
        /// </summary>
        IntervalSeconds = 600,
        Iterations = 601,
        FilterIfAnyActivityIsFiltered = 602,
        LocalAeTitle = 700,
        RemoteAeTitle = 701,
        CallingAeTitles = 702,
        /// <summary>
        /// Service Bus fields take 800-814, continuing the per-facility blocks.
        /// </summary>
        TargetType = 800,
        EntityName = 801,
        SubscriptionName = 802,
        ReceiveMode = 803,
        PrefetchCount = 804,
        DeadLetterOnError = 805,
        ApplicationPropertyName = 806,
        ApplicationPropertyValue = 807,
        ServiceBusSubject = 808,
        MessageIdentifier = 809,
        CorrelationIdentifier = 810,
        SessionIdentifier = 811,
        ReplyToAddress = 812,
        ReplyToSessionIdentifier = 813,
        DestinationAddress = 814,
        /// <summary>
        /// Code activity fields sit at 900 and 901.
        /// </summary>
        Code = 900,
        VariableNames = 901,

        // Redacted categories 1000-1199.
        CustomParameterValue = 1000,
        /// <summary>
        /// Credential and reference categories start at 1100, leaving 1001-1099 unused after
        /// CustomParameterValue.
        /// </summary>
        CertificateCredential = 1100,
        AuthenticationCredential = 1101,
        ProxyCredential = 1102,
        OAuthClientSecret = 1103,
        ConnectionCredential = 1104,
        ResponseActivityReference = 1105,
        RequestTemplateReference = 1106,
        ResponseTemplateReference = 1107,
        ErrorTemplateReference = 1108,
        RejectionTemplateReference = 1109,
        StructuredMessageOptions = 1110,
        StructuredHeaderCollection = 1111,
        StructuredParameterCollection = 1112,
        StructuredApplicationPropertyCollection = 1113,
        AuthenticationIdentifier = 1114,
        ProxyIdentifier = 1115,
        TraceCode = 1116,
        WorkflowName = 1117
    }
}
