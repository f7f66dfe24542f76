/*
 * Tracks whether a draft needs storing and how the storing went; NotRequired is zero.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpDraftDurabilityState
    {
        NotRequired = 0,
        Pending = 1,
        Storing = 2,
        Stored = 3,
        Failed = 4
    }
}
