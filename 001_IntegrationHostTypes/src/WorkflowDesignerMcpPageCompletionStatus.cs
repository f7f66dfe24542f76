/*
 * Reports how a page request ended; Completed is zero, the unset value.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpPageCompletionStatus
    {
        Completed = 0,
        Rejected = 1,
        Cancelled = 2,
        Failed = 3,
        AppliedStoredAuditPending = 4
    }
}
