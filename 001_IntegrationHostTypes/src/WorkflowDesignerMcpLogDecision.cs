/*
 * Records the approval given for a log request; Deny is zero, so an unset decision reads as Deny.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpLogDecision
    {
        Deny = 0,
        AllowOnce = 1,
        AllowForSession = 2,
        // Only retained requests re-enter this decision path.
        UseSessionApproval = 3
    }
}
