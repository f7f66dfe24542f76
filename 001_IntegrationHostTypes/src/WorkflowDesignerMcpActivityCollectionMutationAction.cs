/*
 * Lists the edits that can be made to an activity collection, numbered from one so zero is unset.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityCollectionMutationAction
    {
        AddOrUpdate = 1,
        Delete = 2,
        Rename = 3,
        ResetTemplates = 4
    }
}
