/*
 * Mirrors global variable purposes for the designer with Unsupported at zero, so each member is
 * one above the same-named GlobalVariablePurpose member.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpGlobalVariablePurpose
    {
        Unsupported = 0,
        Text = 1,
        Secret = 2,
        ConnectionString = 3
    }

    public enum WorkflowDesignerMcpGlobalVariableCompatibleUsage
    {
        // Empty list means text-only; text alternatives are for secret/connection.
        TextPlaceholder = 0,
        SecretReference = 1,
        ConnectionStringReference = 2
    }
}
