/*
 * Labels why a client transport observation was raised: a request started, completed or aborted;
 * None is zero, the unset value.
 */
namespace IntegrationHost.Types
{
    // Concrete transport observation labels supplied to the controller. They
    // are host-owned and intentionally independent of ASP.NET Core or HTTP/2
    // provider types.
    public enum WorkflowDesignerMcpClientTransportReason
    {
        None = 0,
        RequestStarted = 1,
        RequestCompleted = 2,
        RequestAborted = 3
    }
}
