/*
 * Fixes the configuration schema version at 4 and the route prefix string used for configuration
 * requests.
 */
namespace IntegrationHost.Types
{
    // Opaque public schema for the local, non-secret MCP request settings.
    public static class WorkflowDesignerMcpConfigurationContract
    {
        public const int CurrentSchemaVersion = 4;
        public const string RoutePrefix = "WorkflowHost/WorkflowDesignerMcpConfiguration";
    }
}
