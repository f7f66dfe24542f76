/*
 * The processing-log settings as the host keeps them (WorkflowHost, saved in LogSettings.json): a
 * workflow's own setting, or with Guid.Empty the server's global one. The global setting is
 * management: it needs a management administrator; a workflow's needs the right to view that
 * workflow's definition.
 */
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed class LogSettingController : ControllerBase
{
    /// <summary>The setting, or null when none is set.</summary>
    [HttpGet("LogSetting/{workflowId}")]
    public LogSetting Get(Guid workflowId)
    {
        if (workflowId == Guid.Empty)
            RequireAdministrator();
        else
            AdminSecurityService.RequireCapability(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true, Request.Headers["X-IntegrationHost-CSRF"].ToString(),
                Request.Method, PermissionResourceKind.Workflow, workflowId.ToString("D"), "Workflow.Definition.View");
        return WorkflowHost.Instance.GetLogSetting(workflowId);
    }

    /// <summary>
    /// Applies the update (which validates its result) to a copy of the global setting (the defaults when
    /// none is set) and saves it.
    /// Its connection string is the System Database, which changes only through its reviewed change, so
    /// it is kept. Returns the setting as stored.
    /// </summary>
    [NonAction]
    public LogSetting UpdateGlobalLogging(Action<LogSetting> update)
    {
        RequireAdministrator();
        var current = WorkflowHost.Instance.GetLogSetting(Guid.Empty);
        var updated = LogSettingValues.Copy(current) ?? new LogSetting();
        update(updated);
        updated.ConnectionString = current?.ConnectionString;
        WorkflowHost.Instance.AddLogSetting(Guid.Empty, updated);
        return WorkflowHost.Instance.GetLogSetting(Guid.Empty);
    }

    private void RequireAdministrator() => AdminSecurityService.RequireManagementAdministratorRequest(Request.Headers.Cookie.ToString(),
        User?.Identity?.IsAuthenticated == true, Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
}
