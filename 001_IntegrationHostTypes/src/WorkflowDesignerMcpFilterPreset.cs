/*
 * Lists filter presets; None is zero, and one preset is defined.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpFilterPreset
    {
        None = 0,
        ExactReceivedOruMessageCode = 1
    }
}
