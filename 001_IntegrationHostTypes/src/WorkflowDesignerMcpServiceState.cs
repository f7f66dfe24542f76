/*
 * Names the units for a transformer date offset and the states of the designer service, where
 * Stopped is zero.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpTransformerDateOffsetUnit
    {
        Day = 1,
        Month = 2,
        Year = 3
    }

    public enum WorkflowDesignerMcpServiceState
    {
        Stopped = 0,
        Starting = 1,
        Listening = 2,
        Stopping = 3,
        Faulted = 4
    }
}
