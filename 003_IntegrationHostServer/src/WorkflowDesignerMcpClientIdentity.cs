/*
 * The MCP connection a tool call came from, as its authenticated claims describe it: the client
 * id, and the two connection settings that decide what the connection may read from the logs.
 */
namespace IntegrationHost.Server;

public sealed class WorkflowDesignerMcpClientIdentity
{
    public string ClientId { get; init; }
    /// <summary>May read error messages (the errors part of read_logs and the last error in get_runtime).</summary>
    public bool MayReadErrorMessages { get; init; }
    /// <summary>May ask the designer page to share message and response data.</summary>
    public bool MayAskForLogData { get; init; }
}
