/*
 * Tracks draft recovery progress; None is zero, meaning no recovery.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpDraftRecoveryState
    {
        None = 0,
        Available = 1,
        Recovering = 2,
        Recovered = 3,
        Required = 4,
        Failed = 5
    }
}
