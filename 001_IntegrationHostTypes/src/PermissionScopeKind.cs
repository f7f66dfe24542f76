/*
 * Says whether a permission covers chosen resources or all of them; SelectedResources is zero, the
 * default.
 */
namespace IntegrationHost.Types
{
    public enum PermissionScopeKind
    {
        SelectedResources,
        AllResources,
    }
}
