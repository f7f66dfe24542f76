/*
 * Gives a client transport's state to the lifecycle controller; Unknown is zero, so an unset state
 * reads as unknown rather than active or lost.
 */
namespace IntegrationHost.Types
{
    // Host-owned transport facts consumed by the durable lifecycle controller.
    // These are deliberately not tied to one concrete HTTP/2 stream or browser
    // object so tests can exercise equivalent cross-process transitions.
    public enum WorkflowDesignerMcpClientTransportState
    {
        Unknown = 0,
        Active = 1,
        Idle = 2,
        Lost = 3
    }
}
