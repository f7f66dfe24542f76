/*
 * Settings > MCP: the non-secret MCP settings (the endpoint and the connections with their two log
 * settings), and creating and removing connections. A new connection's bearer token is returned
 * once, in the reply that creates it. Every route needs a signed-in user with the Use MCP
 * permission.
 */
using DravaZo;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed class WorkflowDesignerMcpConfigurationController : ControllerBase
{
    public sealed class ClientRequest
    {
        public string Name { get; set; } = string.Empty;
        public bool MayReadErrorMessages { get; set; }
        public bool MayAskForLogData { get; set; }
    }

    [HttpGet(WorkflowDesignerMcpConfigurationContract.RoutePrefix)]
    public object Get()
    {
        RequireMcp();
        return new
        {
            SchemaVersion = WorkflowDesignerMcpConfigurationContract.CurrentSchemaVersion,
            Endpoint = SharedSettings.HostUrl?.TrimEnd('/') + WorkflowHostService.McpPath,
            Clients = new WorkflowDesignerMcpClientStore().List()
        };
    }

    [HttpPost(WorkflowDesignerMcpConfigurationContract.RoutePrefix + "/Clients")]
    public object CreateClient([FromBody] ClientRequest request)
    {
        RequireMcp();
        var (client, token) = new WorkflowDesignerMcpClientStore().Create(request?.Name, request?.MayReadErrorMessages == true, request?.MayAskForLogData == true);
        return new { client.ClientId, client.Name, client.MayReadErrorMessages, client.MayAskForLogData, client.CreatedUtc, Token = token };
    }

    [HttpDelete(WorkflowDesignerMcpConfigurationContract.RoutePrefix + "/Clients/{clientId}")]
    public IActionResult RemoveClient(string clientId)
    {
        RequireMcp();
        return new WorkflowDesignerMcpClientStore().Remove(clientId) ? NoContent() : NotFound();
    }

    private void RequireMcp()
    {
        var identity = AdminSecurityService.ValidateAuthenticatedRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        if (!AdminSecurityService.CanUseMcp(identity))
            throw new UnauthorizedAccessException("The signed-in user needs the Use MCP permission.");
    }
}
