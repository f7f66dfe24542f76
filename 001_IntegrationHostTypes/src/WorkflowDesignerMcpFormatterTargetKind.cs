/*
 * Numbers the places a formatter can attach to, from mapping and variable sources through database
 * parameters and headers to filter values.
 */
namespace IntegrationHost.Types
{
    // Targets are intentionally explicit domains rather than a generic reflection
    // path. A single source expression can be appended to at most the two segment
    // methods and the two line methods of the same selected receiver.
    public enum WorkflowDesignerMcpFormatterTargetKind
    {
        MappingSource = 1,
        SetVariableSource = 2,
        DatabaseSenderParameter = 3,
        DatabaseReceiverParameter = 4,
        DatabaseReceiverPostExecutionParameter = 5,
        HttpSenderHeader = 6,
        AzureServiceBusApplicationProperty = 7,
        AppendSegmentSourceExpression = 8,
        AppendLineSourceExpression = 9,
        /// <summary>
        /// Activity and conditional filters each have separate from and to targets, so the two
        /// values of one filter are addressed separately.
        /// </summary>
        ActivityFilterFromValue = 10,
        ActivityFilterToValue = 11,
        ConditionalFilterFromValue = 12,
        ConditionalFilterToValue = 13
    }
}
