/*
 * Takes the OpenID Connect provider's redirect back to this server (the callback path under
 * AdminAccess/Oidc/), completes the sign-in through AdminSecurityService and returns the browser to
 * the page the sign-in started from. A sign-in that opened a session sets the session cookie.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

[ApiController]
public sealed class AdminAccessController : ControllerBase
{
    [HttpGet("AdminAccess/Oidc/{*callback}")]
    public async Task<IActionResult> OidcCallback([FromQuery] string state, [FromQuery] string code, [FromQuery] string error)
    {
        Response.Headers.CacheControl = "no-store";
        OidcLoginCompletion completion;
        try
        {
            completion = await AdminSecurityService.CompleteOidcLoginAsync(state, code, error, Request.Headers.Cookie.ToString(),
                Request.Scheme + "://" + Request.Host.Value, HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty,
                PermissionSsoSetupController.IsTrustedLocalSetupRequest(HttpContext));
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            return BadRequest(new { message = exception.Message });
        }
        if (completion.LoginSuccess != null)
            Response.Cookies.Append(AdminSecurityService.SessionCookieName, completion.LoginSuccess.SessionToken, new CookieOptions
            {
                HttpOnly = true, Secure = Request.IsHttps, SameSite = SameSiteMode.Lax, Path = "/", Expires = completion.LoginSuccess.ExpiresUtc, IsEssential = true
            });
        // Only a path on this server: the return URL is a page name, never a full address.
        string page = (completion.ReturnUrl ?? string.Empty).TrimStart('/');
        return LocalRedirect("/" + (Uri.IsWellFormedUriString(page, UriKind.Relative) && !page.StartsWith('/') && !page.Contains("//") ? page : string.Empty));
    }
}
