/*
 * Defines the options and outcomes for tracing a workflow run: how much detail is kept, how each
 * activity is treated, how a run ended, and the failure kind strings used when a condition cannot
 * find an activity instance.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowExecutionTraceLevel
    {
        /// <summary>
        /// Off is zero, so a trace level that is never set keeps no trace.
        /// </summary>
        Off = 0,
        Workflow = 1,
        Engineering = 2
    }

    public enum WorkflowTraceActivityDisposition
    {
        Unspecified = 0,
        Simulate = 1,
        RunForReal = 2,
        RunLocally = 3,
        Block = 4
    }

    public static class WorkflowTraceExecutionContract
    {
        public const int CurrentVersion = 1;
    }

    public enum WorkflowTraceExecutionStatus
    {
        /// <summary>
        /// NotStarted is zero, so a status that was never set reads as not started rather than as
        /// success.
        /// </summary>
        NotStarted = 0,
        Succeeded = 1,
        Filtered = 2,
        Failed = 3,
        BlockedByPolicy = 4,
        Cancelled = 5
    }

    public enum WorkflowTraceRestrictedCodeSourceKind
    {
        TraceCode = 0,
        RuntimeCode = 1
    }

    public enum WorkflowTraceScriptedResponseCaptureState
    {
        Unspecified = 0,
        Captured = 1,
        NotCaptured = 2
    }

    public static class WorkflowTraceConditionFailureKinds
    {
        public const string SourceActivityInstanceUnavailable =
            "source-activity-instance-unavailable";
        public const string ComparisonActivityInstanceUnavailable =
            "comparison-activity-instance-unavailable";
    }
}
