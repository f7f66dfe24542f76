/*
 * Reports the result of a page poll; Request is zero, the unset value.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpPagePollStatus
    {
        Request = 0,
        Idle = 1,
        Retiring = 2,
        GrantRevoked = 3
    }
}
