/*
 * Names the kinds a host management route can be classified as, including Unmatched.
 */
namespace IntegrationHost.Server;

internal enum HostManagementRouteKind
{
    Unmatched,
    Management,
    Authentication,
    Status,
    Renewal,
    DataPlane,
}
