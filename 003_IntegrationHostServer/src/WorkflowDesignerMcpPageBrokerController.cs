/*
 * The page channel (WorkflowDesignerMcpPageChannelContract.RoutePrefix): a designer page, signed in
 * with the Use MCP permission and allowed to edit its workflow, registers its grant, polls for the
 * requests the MCP tools park on it, completes them, answers log reads and revokes its grant.
 */
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed class WorkflowDesignerMcpPageBrokerController(WorkflowDesignerMcpPageBroker broker) : ControllerBase
{
    private const string Prefix = WorkflowDesignerMcpPageChannelContract.RoutePrefix;

    [HttpPost(Prefix + "/Grant")]
    public object Grant([FromBody] WorkflowDesignerMcpPageBroker.GrantRequest request)
    {
        RequirePage(request?.WorkflowId ?? Guid.Empty);
        var (grantId, expiresAtUtc) = broker.RegisterGrant(request);
        return new { GrantId = grantId, GrantExpiresAtUtc = expiresAtUtc, SchemaVersion = WorkflowDesignerMcpPageChannelContract.CurrentSchemaVersion };
    }

    [HttpPost(Prefix + "/Poll")]
    public Task<WorkflowDesignerMcpPagePollResponse> Poll([FromBody] WorkflowDesignerMcpPagePollRequest request)
    {
        RequirePage(null);
        return broker.PollAsync(request, HttpContext.RequestAborted);
    }

    [HttpPost(Prefix + "/Complete")]
    public WorkflowDesignerMcpPageCompletionResponse Complete([FromBody] WorkflowDesignerMcpPageCompletionRequest request)
    {
        RequirePage(null);
        return broker.Complete(request);
    }

    [HttpPost(Prefix + "/Revoke")]
    public WorkflowDesignerMcpPageRevokeResponse Revoke([FromBody] WorkflowDesignerMcpPageRevokeRequest request)
    {
        RequirePage(null);
        return broker.Revoke(request);
    }

    [HttpGet(Prefix + "/LogApproval")]
    public IActionResult LogApproval(Guid grantId, Guid pageInstanceId, Guid browserSessionId)
    {
        RequirePage(null);
        var approval = broker.GetLogApproval(grantId, pageInstanceId, browserSessionId);
        return approval == null ? NoContent() : Ok(approval);
    }

    [HttpPost(Prefix + "/LogDecision")]
    public IActionResult LogDecision([FromBody] WorkflowDesignerMcpLogDecisionRequest request) =>
        RequirePage(null) && broker.DecideLogRead(request) ? NoContent() : Conflict();

    /// <summary>A signed-in user who may use MCP; for a new grant, also one who may edit the workflow.</summary>
    private bool RequirePage(Guid? workflowId)
    {
        var cookie = Request.Headers.Cookie.ToString();
        var authenticated = User?.Identity?.IsAuthenticated == true;
        var csrf = Request.Headers["X-IntegrationHost-CSRF"].ToString();
        var identity = AdminSecurityService.ValidateAuthenticatedRequest(cookie, authenticated, csrf, Request.Method);
        if (!AdminSecurityService.CanUseMcp(identity))
            throw new UnauthorizedAccessException("The signed-in user needs the Use MCP permission.");
        if (workflowId != null)
            AdminSecurityService.RequireCapability(cookie, authenticated, csrf, Request.Method, PermissionResourceKind.Workflow, workflowId.Value.ToString("D"), "Workflow.Edit");
        return true;
    }
}
