/*
 * Says whether a permission is held by a user or by a group.
 */
namespace IntegrationHost.Types
{
    public enum PermissionPrincipalType
    {
        User,
        Group,
    }
}
