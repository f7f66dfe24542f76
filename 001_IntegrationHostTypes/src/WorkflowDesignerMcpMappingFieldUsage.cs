/*
 * Defines two mapping enums: whether a field is a source or a destination, and which message role
 * it belongs to. Both start at one, so zero is no defined member, and roles 1-3 follow the order
 * received, sent, response.
 */
namespace IntegrationHost.Types
{
    // The MCP mapping continues to use the same bounded structured tree and
    // stable field order as Designer: received, sent, response. Local
    // one-activity workflows do not contribute a received node.
    public enum WorkflowDesignerMcpMappingFieldUsage
    {
        Source = 1,
        Destination = 2
    }

    // Compatibility-facing role labels are intentionally symbolic instead of
    // localized UI prose. Received, Sent, and Response identify the three
    // direction-aware structured declarations.
    public enum WorkflowDesignerMcpMappingMessageRole
    {
        Received = 1,
        Sent = 2,
        Response = 3
    }
}
