/*
 * The host's own routes: the liveness ping (which the desktop proxy and attached servers probe for
 * the host's InstanceId), the instance name, the general settings (the colour tint), the licence
 * number and a message posted into a running workflow. Reading the settings needs a signed-in user;
 * changing them needs a management administrator. Setting the licence number needs an administrator
 * but no valid licence (it is how a licence is renewed); the licence service then checks it again.
 * A posted message is receiver traffic: it goes through the workflow as its receiver would take it.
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

/// <summary>The body of WorkflowHost/LicenseNumber.</summary>
public sealed class LicenseNumberRequest
{
    public Guid LicenseNumber { get; set; }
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

    [HttpPost("WorkflowHost/LicenseNumber/{licenseNumber}")]
    public Task<object> LicenseNumber(Guid licenseNumber) => SetLicenseNumber(licenseNumber);

    [HttpPost("WorkflowHost/LicenseNumber")]
    public Task<object> LicenseNumberFromBody([FromBody] LicenseNumberRequest request) => SetLicenseNumber(request?.LicenseNumber ?? Guid.Empty);

    /// <summary>Keeps the number and runs the licence check again; the reply is its outcome (valid, required or unavailable).</summary>
    private async Task<object> SetLicenseNumber(Guid licenseNumber)
    {
        AdminSecurityService.ValidateAdministratorRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        if (licenseNumber == Guid.Empty)
            throw new ArgumentException("Supply the licence number.");
        SharedSettings.SetSetting("LicenseNumber", licenseNumber.ToString("D"));
        await DesktopStartupLicenseState.Start(null);
        return new { WorkflowHost.Instance.LicenseState };
    }

    /// <summary>Runs the body through the running workflow as its receiver would, on an engine of its own (an injection
    /// closes its engine's providers); the reply is the workflow's response, if any. The id is read from the route, not
    /// bound: binding reads a form-encoded body as a form first, and the body must reach the workflow whatever its type.</summary>
    [HttpPost("WorkflowHost/ProcessMessage/{workflowId}")]
    public async Task<IActionResult> ProcessMessage()
    {
        Guid.TryParse(RouteData.Values["workflowId"]?.ToString(), out var workflowId);
        var workflow = WorkflowHost.Instance.GetWorkflows().FirstOrDefault(item => item.Id == workflowId);
        if (workflow?.Manager == null)
            return NotFound("No running workflow has this id.");
        using var reader = new StreamReader(Request.Body);
        string message = await reader.ReadToEndAsync();
        using var manager = WorkflowHost.Instance.CreateManager(workflow);
        return Content(manager.InjectMessage(workflow.Receiver, message) ?? string.Empty, "text/plain");
    }

    private void RequireAdministrator() => AdminSecurityService.RequireManagementAdministratorRequest(Request.Headers.Cookie.ToString(),
        User?.Identity?.IsAuthenticated == true, Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
}
