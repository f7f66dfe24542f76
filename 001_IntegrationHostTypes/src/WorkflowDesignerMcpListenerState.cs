/*
 * Tracks a listener's state; Stopped is zero, the unset value.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpListenerState
    {
        Stopped = 0,
        Starting = 1,
        Running = 2,
        Failed = 3
    }
}
