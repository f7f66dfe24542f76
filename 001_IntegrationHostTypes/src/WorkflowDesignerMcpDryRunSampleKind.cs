/*
 * Picks the sample message for a dry run; None is zero, meaning no sample.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpDryRunSampleKind
    {
        None = 0,
        SyntheticDefault = 1,
        BuiltInAdt = 2,
        BuiltInOru = 3,
        UserSupplied = 4,
        CurrentReceiverInput = 5
    }
}
