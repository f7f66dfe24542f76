/*
 * Describes a trace's result: what happened to each activity, its role, how far cancellation got,
 * the kinds of detail recorded, the diagnostic codes, where the input came from, and how a
 * response is simulated.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpTraceActivityOutcome
    {
        SampleInjected = 1,
        Disabled = 2,
        FilteredOut = 3,
        SendSimulated = 4,
        NotRun = 5,
        WriteSimulated = 6,
        DatabaseSimulated = 7,
        CodeInterpreted = 8,
        CodeSkipped = 9
    }

    public enum WorkflowDesignerMcpTraceActivityRole
    {
        Receiver = 1,
        Sender = 2
    }

    public enum WorkflowDesignerMcpTraceCancellationStatus
    {
        Pending = 1,
        CancellationRequested = 2,
        RequestCompleted = 3
    }

    public enum WorkflowDesignerMcpTraceDetailKind
    {
        Variable = 1,
        GeneratedMessage = 2,
        ResolvedFileName = 3,
        Sql = 4,
        Parameter = 5,
        FakeResult = 6,
        ReceivedMessage = 7,
        ResponseMessage = 8,
        RestrictedCode = 9,
        UnavailableOutput = 10,
        StepMessage = 11,
        FilterCheck = 12,
        ConditionalCheck = 13,
        CaptureNote = 14
    }

    public enum WorkflowDesignerMcpTraceDiagnosticCode
    {
        UnsupportedWorkflowShape = 1,
        UnsupportedConfiguration = 2,
        QuarantinedExecutableContent = 3,
        GlobalVariableCatalogUnavailable = 4,
        GlobalVariableCollision = 5,
        InvalidSample = 6,
        SampleLimitExceeded = 7,
        ExecutionLimitExceeded = 8,
        MessageDataSharingRequired = 9,
        RestrictedCodeRejected = 10
    }

    public enum WorkflowDesignerMcpTraceInputOrigin
    {
        /// <summary>
        /// Synthetic is zero, so an input whose origin is not set counts as synthetic.
        /// </summary>
        Synthetic = 0,
        MessageTemplate = 1,
        MessageLog = 2
    }

    public enum WorkflowDesignerMcpTraceReceiverResponse
    {
        /// <summary>
        /// None is zero in both the receiver response and response mode enums, so by default no
        /// response is simulated.
        /// </summary>
        None = 0,
        ApplicationAcceptSimulated = 1
    }

    public enum WorkflowDesignerMcpTraceResponseMode
    {
        None = 0,
        WaitSimulated = 1,
        UseSimulated = 2
    }

    public enum WorkflowDesignerMcpTraceStatus
    {
        /// <summary>
        /// Completed is 1 and Blocked is 2; zero names no status, so an unset trace status cannot
        /// be mistaken for either.
        /// </summary>
        Completed = 1,
        Blocked = 2
    }
}
