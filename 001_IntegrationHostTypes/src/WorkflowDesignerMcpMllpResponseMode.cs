/*
 * Selects MLLP response handling; its codes 1-3 differ from the configuration enum codes 900-902.
 */
namespace IntegrationHost.Types
{
    // Compatibility-facing three-mode response selector. Legacy public edit
    // payloads continue to use these Wait/Use/None codes.
    public enum WorkflowDesignerMcpMllpResponseMode
    {
        Wait = 1,
        Use = 2,
        None = 3
    }
}
