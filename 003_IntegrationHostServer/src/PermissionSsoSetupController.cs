/*
 * Runs the SSO setup flow for an administrator or a Permissions.Manage holder through three
 * endpoints: status, start and complete. Each endpoint builds a PermissionSsoSetupContext from the
 * validated caller and from transport facts: whether the request is truly local, whether the
 * origin is secure or loopback, and whether the browser marked it cross-site. The service decides
 * the outcome from that context. Start and Complete additionally require an Origin header equal to
 * this server's own scheme and host. Status may issue a short-lived HttpOnly phase cookie that
 * carries setup state between steps.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

/// <summary>
/// Runs the administrator-initiated SSO setup flow. The sealed
/// phase cookie is only transport state; it never authorizes anything.
/// </summary>
[ApiController]
public sealed class PermissionSsoSetupController : ControllerBase
{
    [HttpGet("Admin/Permissions/Setup")]
    public ActionResult<PermissionSsoSetupStatus> Status()
    {
        var context = Context();
        // The cookie is appended only when the service returns a non-empty phase value; it lives
        // 10 minutes, is Secure only over HTTPS, and SameSite Lax keeps it off cross-site
        // subrequests while still sending it on top-level navigations.
        var status = AdminSecurityService.GetPermissionSsoSetupStatus(context, out string phaseCookie);
        if (!string.IsNullOrEmpty(phaseCookie))
            Response.Cookies.Append("IntegrationHostSsoSetup", phaseCookie, new CookieOptions
            {
                HttpOnly = true,
                Secure = Request.IsHttps,
                SameSite = SameSiteMode.Lax,
                Path = "/",
                MaxAge = TimeSpan.FromMinutes(10),
                IsEssential = true
            });
        // no-store keeps setup status and any cookie-setting response out of browser and proxy
        // caches.
        Response.Headers.CacheControl = "no-store";
        return status;
    }

    [HttpPost("Admin/Permissions/Setup/Start")]
    public async Task<ActionResult<PermissionSsoSetupStartResponse>> Start([FromBody] PermissionSsoSetupStartRequest request)
    {
        // The Origin check runs before the caller is validated or any setup work starts.
        RequireSameOrigin(Request);
        Response.Headers.CacheControl = "no-store";
        var response = await AdminSecurityService.StartPermissionSsoSetupAsync(Context(), request);
        return response;
    }

    [HttpPost("Admin/Permissions/Setup/Complete")]
    public ActionResult<PermissionSsoSetupStatus> Complete([FromBody] PermissionSsoSetupCompleteRequest request)
    {
        RequireSameOrigin(Request);
        Response.Headers.CacheControl = "no-store";
        PermissionSsoSetupStatus status = AdminSecurityService.CompletePermissionSsoSetup(Context(), request);
        // The audit entry is written only when local access was requested off and
        // CompletePermissionSsoSetup returned without throwing.
        if (request?.DisableLocalAccess == true)
        {
            IntegrationAuditService.RecordAction(
                HttpContext, "Security", "LocalAccessDisabledAfterSsoVerification", "Succeeded",
                "Server", string.Empty, string.Empty,
                "Disabled local access after verifying an SSO administrator session.", null);
        }
        return status;
    }

    /// <summary>
    /// For non-administrators RequireCapability runs only as a check; Actor always holds the
    /// identity from ValidateAuthenticatedRequest.
    /// </summary>
    private AdminSecurityService.PermissionSsoSetupContext Context()
    {
        var actor = AdminSecurityService.ValidateAuthenticatedRequest(
            Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        if (!actor.IsAdministrator) AdminSecurityService.RequireCapability(
            Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method, PermissionResourceKind.Server,
            AdminSecurityService.PermissionsServerId, "Permissions.Manage");
        return new AdminSecurityService.PermissionSsoSetupContext
        {
            Actor = actor,
            CookieHeader = Request.Headers.Cookie.ToString(),
            TrustedLocal = IsTrustedLocalSetupRequest(HttpContext),
            SecureOrLoopbackOrigin = Request.IsHttps || IsLoopbackSetupHost(Request.Host.Host),
            Origin = Request.Scheme + "://" + Request.Host.Value,
            CrossSite = string.Equals(Request.Headers["Sec-Fetch-Site"].ToString(), "cross-site", StringComparison.OrdinalIgnoreCase)
        };
    }

    internal static void RequireSameOrigin(HttpRequest request)
    {
        if (request == null || request.Headers.Origin.Count != 1) throw new UnauthorizedAccessException("Open Permissions on this server to continue SSO setup.");
        string actual = request.Headers.Origin.ToString(), expected = request.Scheme + "://" + request.Host.Value;
        if (!Uri.TryCreate(actual, UriKind.Absolute, out Uri uri) || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.AbsolutePath != "/" || !string.Equals(uri.GetLeftPart(UriPartial.Authority), actual, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("SSO setup must be completed from the same server page.");
    }

    /// <summary>
    /// Matches "localhost" in any case or a loopback IP literal; brackets are trimmed so "[::1]"
    /// parses, and a null host becomes empty and never matches.
    /// </summary>
    internal static bool IsLoopbackSetupHost(string host) => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || IPAddress.TryParse((host ?? string.Empty).Trim('[', ']'), out IPAddress address) && IPAddress.IsLoopback(address);

    internal static bool IsTrustedLocalSetupRequest(HttpContext context)
    {
        // Trust must describe the actual transport, not caller-supplied headers
        // that a reverse proxy could forge.
        if (context?.Connection?.RemoteIpAddress == null || !IPAddress.IsLoopback(context.Connection.RemoteIpAddress)) return false;
        // The socket peer and the Host header must both be loopback before headers are considered.
        if (!IsLoopbackSetupHost(context.Request.Host.Host)) return false;
        // The mere presence of any forwarding header, even an empty one, withdraws local trust.
        foreach (string forwarded in new[] { "Forwarded", "X-Forwarded-For", "X-Forwarded-Host", "X-Forwarded-Proto" })
            if (context.Request.Headers.ContainsKey(forwarded)) return false;
        return true;
    }
}
