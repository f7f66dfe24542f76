namespace IntegrationHost.Types
{
    /// <summary>
    /// A cognitive intent value retained solely by the current immutable
    /// preview-trace request tuple. These values are not durable workflow,
    /// repository, credential, file, or message policy.
    /// </summary>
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

    /// <summary>
    /// Execution status for one page-local trace. It means every required
    /// trace-domain resource was available; it is not a runtime enablement,
    /// credential, or repository-write result.
    /// </summary>
    public enum WorkflowTraceExecutionStatus
    {
        NotStarted = 0,
        Succeeded = 1,
        Filtered = 2,
        Failed = 3,
        BlockedByPolicy = 4,
        Cancelled = 5
    }

    public static class WorkflowTraceConditionFailureKinds
    {
        public const string SourceActivityInstanceUnavailable = "source-activity-instance-unavailable";
        public const string ComparisonActivityInstanceUnavailable = "comparison-activity-instance-unavailable";
    }
}
