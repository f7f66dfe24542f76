/*
 * Says how much of a configuration value an inspection reveals: all of it, none of it, or only its
 * presence.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityConfigurationDisclosureState
    {
        Disclosed = 1,
        Withheld = 2,
        PresenceOnly = 3
    }
}
