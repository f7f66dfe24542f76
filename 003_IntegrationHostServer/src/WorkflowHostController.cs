/*
 * The host's own routes: the liveness ping (which the desktop proxy and attached servers probe for
 * the host's InstanceId), the instance name, and the general settings (the colour tint). Reading
 * the settings needs a signed-in user; changing them needs a management administrator.
 */
using System.Reflection;
using DravaZo;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

/// <summary>The server-wide appearance settings; a null tint is one never chosen.</summary>
public sealed class GeneralSettings
{
    public ServerTint? ServerTint { get; set; }
}

public sealed class WorkflowHostController : ControllerBase
{
    [HttpGet("WorkflowHost/Ping")]
    public object Ping()
    {
        // The id is made once and kept, so an attached server can tell this installation apart.
        var instanceId = SharedSettings.GetSetting("InstanceId");
        if (string.IsNullOrEmpty(instanceId))
            SharedSettings.SetSetting("InstanceId", instanceId = Guid.NewGuid().ToString("D"));
        return new { InstanceId = instanceId, WorkflowHost.Instance.InstanceName, Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() };
    }

    [HttpPost("WorkflowHost/InstanceName/{instanceName}")]
    public string InstanceName(string instanceName)
    {
        RequireAdministrator();
        return WorkflowHost.Instance.SetInstanceName(instanceName);
    }

    [HttpGet("WorkflowHost/GeneralSettings")]
    public GeneralSettings GetGeneralSettings()
    {
        AdminSecurityService.ValidateAuthenticatedRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        return new GeneralSettings { ServerTint = WorkflowHost.Instance.Tint };
    }

    /// <summary>Reads a GeneralSettings from the body; an unset tint is left as it is.</summary>
    [HttpPost("WorkflowHost/GeneralSettings")]
    public async Task<GeneralSettings> SetGeneralSettings()
    {
        RequireAdministrator();
        using var reader = new StreamReader(Request.Body);
        var settings = JsonConvert.DeserializeObject<GeneralSettings>(await reader.ReadToEndAsync()) ?? throw new ArgumentException("Supply the general settings.");
        if (settings.ServerTint != null)
            WorkflowHost.Instance.SetTint(settings.ServerTint.Value);
        return new GeneralSettings { ServerTint = WorkflowHost.Instance.Tint };
    }

    private void RequireAdministrator() => AdminSecurityService.RequireManagementAdministratorRequest(Request.Headers.Cookie.ToString(),
        User?.Identity?.IsAuthenticated == true, Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
}
