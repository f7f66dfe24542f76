/*
 * Lists the kinds of resource a permission can apply to.
 */
namespace IntegrationHost.Types
{
    public enum PermissionResourceKind
    {
        Server,
        Workflow,
        LookupTable,
        DataTable,
        System,
        WorkflowFolder,
    }
}
