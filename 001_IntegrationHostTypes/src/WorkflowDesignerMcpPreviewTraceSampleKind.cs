/*
 * Lists preview trace samples; CurrentReceiverInput is 4 here but 5 in the dry-run sample enum.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpPreviewTraceSampleKind
    {
        SyntheticDefault = 1,
        BuiltInAdt = 2,
        BuiltInOru = 3,
        CurrentReceiverInput = 4
    }
}
