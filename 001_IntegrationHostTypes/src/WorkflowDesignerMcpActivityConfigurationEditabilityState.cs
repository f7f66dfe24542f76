/*
 * Says whether a configuration field is editable, read-only, needs a dedicated tool, or is
 * unsupported.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityConfigurationEditabilityState
    {
        Editable = 1,
        ReadOnly = 2,
        RequiresDedicatedTool = 3,
        Unsupported = 4
    }
}
