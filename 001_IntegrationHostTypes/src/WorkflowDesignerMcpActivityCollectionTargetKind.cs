/*
 * Lists the activity collections that collection edits can target, such as database parameters and
 * HTTP headers, numbered from one.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityCollectionTargetKind
    {
        DatabaseParameter = 1,
        HttpRequestHeader = 2,
        HttpInboundQueryVariable = 3,
        HttpInboundUrlSection = 4,
        AzureServiceBusApplicationProperty = 5,
        WebServiceOperation = 6
    }
}
