/*
 * The sign-in routes of the admin pages, all handed to AdminSecurityService: the onboarding and
 * state reads, sign-in with a one-time recovery code, sign-out, and SSO sign-in, which redirects to
 * the OpenID Connect provider and comes back through the callback path under AdminAccess/Oidc/,
 * which completes the sign-in and returns the browser to the page the sign-in started from. A
 * sign-in that opened a session sets the session cookie.
 */
using System;
using System.Threading.Tasks;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

[ApiController]
public sealed class AdminAccessController : ControllerBase
{
    [HttpGet("AdminAccess/Onboarding")]
    public AdminOnboardingState GetOnboarding() => AdminSecurityService.GetOnboardingState();

    [HttpGet("AdminAccess/State")]
    public AdminAuthState GetState()
    {
        Response.Headers.CacheControl = "no-store";
        return AdminSecurityService.GetAuthState(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true);
    }

    /// <summary>Signs in with a one-time recovery code; the reply is the new session's state (with its request token).</summary>
    [HttpPost("AdminAccess/Login")]
    public AdminAuthState Login([FromBody] AdminLoginRequest request)
    {
        Response.Headers.CacheControl = "no-store";
        AdminLoginSuccess login = AdminSecurityService.LoginWithRecoveryCode(request, HttpContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty);
        SetSessionCookie(login);
        return AdminSecurityService.GetAuthState(AdminSecurityService.SessionCookieName + "=" + login.SessionToken, false);
    }

    [HttpPost("AdminAccess/Logout")]
    public AdminAuthState Logout()
    {
        AdminSecurityService.Logout(Request.Headers.Cookie.ToString(), Request.Headers["X-IntegrationHost-CSRF"].ToString());
        Response.Cookies.Delete(AdminSecurityService.SessionCookieName, new CookieOptions { Path = "/", Secure = Request.IsHttps });
        return AdminSecurityService.GetAuthState(string.Empty, User?.Identity?.IsAuthenticated == true);
    }

    [HttpGet("AdminAccess/Oidc/Login")]
    public async Task<IActionResult> OidcLogin([FromQuery] string returnUrl, [FromQuery] bool rememberMe)
    {
        Response.Headers.CacheControl = "no-store";
        OidcAuthorizationRequest redirect = await AdminSecurityService.StartOidcLoginAsync(returnUrl, rememberMe, Request.Scheme + "://" + Request.Host.Value);
        return Redirect(redirect.RedirectUrl);
    }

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
            SetSessionCookie(completion.LoginSuccess);
        // Only a path on this server: the return URL is a page name, never a full address.
        string page = (completion.ReturnUrl ?? string.Empty).TrimStart('/');
        return LocalRedirect("/" + (Uri.IsWellFormedUriString(page, UriKind.Relative) && !page.StartsWith('/') && !page.Contains("//") ? page : string.Empty));
    }

    private void SetSessionCookie(AdminLoginSuccess login) => Response.Cookies.Append(AdminSecurityService.SessionCookieName, login.SessionToken, new CookieOptions
    {
        HttpOnly = true, Secure = Request.IsHttps, SameSite = SameSiteMode.Lax, Path = "/", Expires = login.ExpiresUtc, IsEssential = true
    });
}
