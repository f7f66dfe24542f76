/*
 * Reads the MCP connection from the caller's principal. A tool call is served only for a principal
 * authenticated as an MCP client, with its client id claim; the two connection settings travel as
 * claims beside it.
 */
using System.Security.Claims;

namespace IntegrationHost.Server;

public static class WorkflowDesignerMcpClientClaims
{
    public const string AuthenticationType = "WorkflowDesignerMcpClient";
    public const string ClientIdClaim = "mcp_client_id";
    public const string ErrorMessagesClaim = "mcp_read_error_messages";
    public const string LogDataClaim = "mcp_ask_for_log_data";

    public static WorkflowDesignerMcpClientIdentity RequireClient(ClaimsPrincipal? user)
    {
        var identity = user?.Identities.FirstOrDefault(candidate =>
            candidate.IsAuthenticated && candidate.AuthenticationType == AuthenticationType);
        var clientId = identity?.FindFirst(ClientIdClaim)?.Value;
        if (string.IsNullOrWhiteSpace(clientId))
            throw new UnauthorizedAccessException("Connect with an MCP client credential from Settings > MCP.");
        return new WorkflowDesignerMcpClientIdentity
        {
            ClientId = clientId,
            MayReadErrorMessages = identity.HasClaim(ErrorMessagesClaim, "true"),
            MayAskForLogData = identity.HasClaim(LogDataClaim, "true")
        };
    }
}
