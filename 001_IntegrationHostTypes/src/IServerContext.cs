/*
 * Exposes the server's role together with one boolean per role, its name and instance ID, and its
 * tint as both an enum and a colour string.
 */
namespace IntegrationHost.Types
{
    public interface IServerContext
    {
        ServerRole Role { get; }
        bool IsDevelopment { get; }
        bool IsTest { get; }
        bool IsStaging { get; }
        bool IsProduction { get; }
        string Name { get; }
        string InstanceId { get; }
        ServerTint Tint { get; }
        string TintColor { get; }
    }
}
