/*
 * Tracks a page's eligibility state; Disabled is zero, the unset value.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpPageEligibilityState
    {
        Disabled = 0,
        Eligible = 1,
        Retiring = 2,
        Revoked = 3,
        Expired = 4
    }
}
