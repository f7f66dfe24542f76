/*
 * Serves the administrator permission API: every action first resolves the caller through one of
 * four guards, then hands the request to AdminSecurityService and turns its exceptions into HTTP
 * results. Authenticate only checks the session. RequireManagement also accepts a
 * non-administrator holding Permissions.Manage. RequireFullAdministrator is stricter, and the
 * recovery path replaces either guard when a request explicitly asks for an administrator recovery
 * reset. The two storage migration endpoints always answer 400 once the caller passes the
 * full-administrator check. Applying a system database change is audited on both success and
 * failure, through SystemDatabaseAuditSink when it is set and the audit service otherwise.
 */
using System;
using System.Collections.Generic;
using IntegrationHost.Authorization;
using IntegrationHost.Certificates;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

/// <summary>
/// Provides the authenticated administrator surface for complete server permission management.
/// </summary>
[ApiController]
public sealed class PermissionManagementController : ControllerBase
{
    /// <summary>Returns the current permission management state.</summary>
    [HttpGet("Admin/Permissions")]
    public ActionResult<PermissionManagementResponse> Get()
    {
        // The returned identity is not needed here; the guard runs only for its checks before any
        // state is read.
        RequireManagement();
        return AdminSecurityService.GetPermissionManagement();
    }

    /// <summary>Saves the complete revisioned access map and server policies.</summary>
    [HttpPut("Admin/Permissions")]
    public ActionResult<PermissionManagementResponse> Save([FromBody] PermissionSaveRequest request)
    {
        // The recovery path is taken only when the flag is exactly true, so a null request or a
        // null or false flag falls back to the normal management guard.
        AdminRequestIdentity actor = request?.ConfirmRecoveryAdministratorReset == true
            ? RequireIntentionalRecovery()
            : RequireManagement();
        // A concurrency failure becomes 409 carrying the store's current revision, so the client
        // can reload before saving again; argument errors become 400 with the message, and any
        // other exception propagates.
        try { return AdminSecurityService.SavePermissionManagement(request, actor); }
        catch (PermissionConcurrencyException e) { return Conflict(new PermissionConflictResponse { CurrentRevision = e.CurrentRevision }); }
        catch (ArgumentException e) { return BadRequest(new { message = e.Message }); }
    }

    /// <summary>Returns the authenticated caller's effective permissions.</summary>
    [HttpGet("Admin/Permissions/Current")]
    public ActionResult<PermissionCurrentAccessResponse> Current()
    {
        // Any authenticated caller may read its own access, with no management capability
        // required.
        return AdminSecurityService.GetCurrentPermissionAccess(Authenticate());
    }

    /// <summary>Identifies the exact permission actions the current caller may use for one workflow.</summary>
    [HttpGet("Workflow/{workflowId:guid}/Permissions")]
    public ActionResult<List<string>> WorkflowPermissions(Guid workflowId)
    {
        // Formatting with "D" gives the lowercase hyphenated form (for example
        // 3f2504e0-4f89-11d3-9a0c-0305e82c3301), so the resource id text is the same however the
        // route spelled the guid.
        return AdminSecurityService.CurrentResourceCapabilities(
            Authenticate(), PermissionResourceKind.Workflow, workflowId.ToString("D"), null);
    }

    /// <summary>Evaluates the effective permissions of one caller-specified subject.</summary>
    [HttpPost("Admin/Permissions/Evaluate")]
    public ActionResult<PermissionInspectResponse> Evaluate([FromBody] PermissionInspectRequest request)
    {
        // Inspecting another subject's permissions needs the same management rights as editing
        // them.
        RequireManagement();
        try { return AdminSecurityService.InspectPermissions(request); }
        catch (ArgumentException e) { return BadRequest(new { message = e.Message }); }
    }

    /// <summary>Permissions now use the single System Database selected in Server Settings.</summary>
    [HttpPost("Admin/Permissions/Storage/Preview")]
    public ActionResult<PermissionStorageMigrationPreview> Preview([FromBody] PermissionStorageMigrationRequest request)
    {
        // The request body is ignored; after the administrator check this endpoint always returns
        // 400.
        RequireFullAdministrator();
        return BadRequest(new { message = "Permissions storage follows the System Database in Server Settings. Review that selection there; permissions are not migrated automatically." });
    }

    /// <summary>Permissions now use the single System Database selected in Server Settings.</summary>
    [HttpPost("Admin/Permissions/Storage/Migrate")]
    public ActionResult<PermissionManagementResponse> Migrate([FromBody] PermissionStorageMigrationRequest request)
    {
        RequireFullAdministrator();
        return BadRequest(new { message = "Permissions storage follows the System Database in Server Settings. Review that selection there; permissions are not migrated automatically." });
    }

    /// <summary>Previews a system-database change and any explicit copy into the selected store.</summary>
    [HttpPost("Admin/Permissions/SystemDatabase/Preview")]
    public ActionResult<PermissionSystemDatabasePreview> PreviewSystemDatabase([FromBody] PermissionSystemDatabasePreviewRequest request)
    {
        // Preview and Apply use the full-administrator guard rather than RequireManagement, so a
        // Permissions.Manage holder who is not an administrator cannot reach them unless the
        // recovery flag selects the recovery path.
        AdminRequestIdentity actor = request?.ConfirmRecoveryAdministratorReset == true
            ? RequireIntentionalRecovery() : RequireFullAdministrator();
        // Unlike Save, an InvalidOperationException is also reported as 400 here.
        try { return AdminSecurityService.PreviewPermissionSystemDatabase(request, actor); }
        catch (ArgumentException e) { return BadRequest(new { message = e.Message }); }
        catch (InvalidOperationException e) { return BadRequest(new { message = e.Message }); }
    }

    /// <summary>Applies a system-database storage selection and any explicit copy into the selected store.</summary>
    [HttpPost("Admin/Permissions/SystemDatabase/Apply")]
    public ActionResult ApplySystemDatabase([FromBody] PermissionSystemDatabaseApplyRequest request)
    {
        AdminRequestIdentity actor = request?.ConfirmRecoveryAdministratorReset == true
            ? RequireIntentionalRecovery() : RequireFullAdministrator();
        try
        {
            AdminSecurityService.ApplyPermissionSystemDatabase(request, actor);
            // Success is audited only after the apply call returns without throwing.
            AuditSystemDatabaseChange(request, null);
            return NoContent();
        }
        catch (Exception e)
        {
            // Every failure is audited first, including exceptions that are rethrown below.
            AuditSystemDatabaseChange(request, e);
            if (e is PermissionConcurrencyException c) return Conflict(new PermissionConflictResponse { CurrentRevision = c.CurrentRevision });
            if (e is ArgumentException or InvalidOperationException) return BadRequest(new { message = e.Message });
            // A bare throw rethrows unmapped exceptions with their original stack trace.
            throw;
        }
    }

    /// <summary>
    /// When set, this delegate receives the outcome ("Succeeded" or "Failed") and the audit values
    /// instead of IntegrationAuditService.
    /// </summary>
    internal Action<string, Dictionary<string, string>> SystemDatabaseAuditSink { get; set; }

    private void AuditSystemDatabaseChange(PermissionSystemDatabaseApplyRequest request, Exception error)
    {
        // The values never include the connection string: a blank or whitespace one records
        // "Sqlite", any other records "SystemDatabase".
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["PermissionStorage"] = string.IsNullOrWhiteSpace(request?.Setting?.ConnectionString) ? "Sqlite" : "SystemDatabase"
        };
        if (request?.ConfirmRecoveryAdministratorReset == true) values["AdministratorRecoveryReset"] = "true";
        // Only the exception's type name is recorded, never its message.
        if (error != null) values["ErrorType"] = error.GetType().Name;
        string outcome = error == null ? "Succeeded" : "Failed";
        // Any exception from the sink or the audit service is discarded, so auditing cannot change
        // the response or replace the original exception.
        try
        {
            if (SystemDatabaseAuditSink != null) { SystemDatabaseAuditSink(outcome, values); return; }
            IntegrationAuditService.RecordAction(
                HttpContext, "Settings", "SystemDatabaseSettingsSaved", outcome, "Server", string.Empty, string.Empty,
                error == null ? "Saved the system database and selected its permission store." : "System database settings save failed.",
                values);
        }
        catch { }
    }

    /// <summary>
    /// The Origin check runs before recovery resolution, which receives only the raw cookie header
    /// and the CSRF header value.
    /// </summary>
    private AdminRequestIdentity RequireIntentionalRecovery()
    {
        PermissionSsoSetupController.RequireSameOrigin(Request);
        return AdminSecurityService.ResolveExplicitPermissionRecoveryAdministrator(
            Request.Headers.Cookie.ToString(), Request.Headers["X-IntegrationHost-CSRF"].ToString());
    }

    /// <summary>
    /// Passes the raw Cookie header, whether ASP.NET Core authenticated the user, the
    /// X-IntegrationHost-CSRF header value and the HTTP method.
    /// </summary>
    private AdminRequestIdentity Authenticate()
    {
        return AdminSecurityService.ValidateAuthenticatedRequest(
            Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
    }

    private AdminRequestIdentity RequireManagement()
    {
        var identity = Authenticate();
        // An administrator needs the server management license only when neither editor host is
        // enabled.
        if (identity.IsAdministrator)
        {
            // An administrator may use the Desktop or Web editor host even when
            // the server management license is absent.
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled)
                WorkflowHost.Instance.RequireManagementLicense();
            return identity;
        }
        // Non-administrators are checked again from the raw request for Permissions.Manage on the
        // permissions server resource; the identity from Authenticate is discarded for them.
        return AdminSecurityService.RequireCapability(
            Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method,
            PermissionResourceKind.Server, AdminSecurityService.PermissionsServerId, "Permissions.Manage");
    }

    private AdminRequestIdentity RequireFullAdministrator()
    {
        return AdminSecurityService.RequireManagementAdministratorRequest(
            Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
    }
}
