/*
 * Declares the value sets a preview trace reports: which sample was fed in and where the input
 * came from. It also covers each activity's role, kind and outcome, the kinds of detail and
 * diagnostics a trace can return, the state of a cancellation request, and the trace schema and
 * sample catalog versions.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    /// <summary>
    /// No member is 0, so an unset sample kind matches none of them.
    /// </summary>
    public enum WorkflowDesignerMcpPreviewTraceSampleKind
    {
        SyntheticDefault = 1,
        BuiltInAdt = 2,
        BuiltInOru = 3,
        CurrentReceiverInput = 4
    }

    public enum WorkflowDesignerMcpTraceStatus
    {
        Completed = 1,
        Blocked = 2
    }

    /// <summary>
    /// Synthetic takes 0, so an input origin left unset reads as Synthetic.
    /// </summary>
    public enum WorkflowDesignerMcpTraceInputOrigin
    {
        Synthetic = 0,
        MessageTemplate = 1,
        MessageLog = 2
    }

    public enum WorkflowDesignerMcpTraceActivityRole
    {
        Receiver = 1,
        Sender = 2
    }

    public enum WorkflowDesignerMcpTraceActivityKind
    {
        MllpReceiver = 1,
        MllpSender = 2,
        FileWriter = 3,
        DatabaseSender = 4,
        Code = 5
    }

    /// <summary>
    /// None is 0, so an unset response means no simulated response.
    /// </summary>
    public enum WorkflowDesignerMcpTraceReceiverResponse
    {
        None = 0,
        ApplicationAcceptSimulated = 1
    }

    public enum WorkflowDesignerMcpTraceResponseMode
    {
        None = 0,
        WaitSimulated = 1,
        UseSimulated = 2
    }

    /// <summary>
    /// Outcome values start at 1; 0 is not a named outcome.
    /// </summary>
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
        UnavailableOutput = 10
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

    public enum WorkflowDesignerMcpTraceCancellationStatus
    {
        Pending = 1,
        CancellationRequested = 2,
        RequestCompleted = 3
    }

    /// <summary>
    /// These are constants, so their values are copied into callers at build time.
    /// </summary>
    public static class WorkflowDesignerMcpPreviewTraceContract
    {
        public const int SchemaVersion = 3;
        public const int SampleCatalogVersion = 1;
    }
}
