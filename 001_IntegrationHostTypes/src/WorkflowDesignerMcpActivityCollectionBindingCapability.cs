/*
 * Says whether an activity collection can bind directly to a source field; None is zero.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityCollectionBindingCapability
    {
        None = 0,
        DirectSourceField = 1
    }
}
