/*
 * Turns a trusted administrator client certificate on an HTTPS request into a principal for that
 * request only, skipping the listed receiver controller actions. AuthenticateAsync runs as
 * middleware: it calls Authenticate for controller endpoints and then always continues the
 * pipeline. Authenticate derives a CSRF token from the certificate, request authority and trust
 * binding, checks it on mutating requests, and stores it with the certificate in
 * HttpContext.Items. GetCsrfToken and GetCertificateProof read that entry later in the same
 * request.
 */
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IntegrationHost.Server;

/// <summary>
/// Authenticates a standalone browser request that presents a trusted administrator client certificate
/// with a per-request principal. A request whose user is already authenticated is left unchanged, and
/// a certificate without a trust binding is never turned into a principal.
/// </summary>
internal static class StandaloneAdminCertificateAuthentication
{
    /// <summary>
    /// The key is generated once per process, so tokens issued before a restart, or by another
    /// process, never match.
    /// </summary>
    private static readonly byte[] CsrfKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// A private object used as the Items key cannot collide with string keys, so the entry is
    /// reachable only through GetProof.
    /// </summary>
    private static readonly object ProofItem = new();

    internal static string? GetCsrfToken(HttpContext context)
        => GetProof(context)?.CsrfToken;

    internal static X509Certificate2? GetCertificateProof(HttpContext context)
        => GetProof(context)?.Certificate;

    private static CertificateProof? GetProof(HttpContext context)
        => context.Items.TryGetValue(ProofItem, out var value) ? value as CertificateProof : null;

    internal static Task AuthenticateAsync(HttpContext context, Func<Task> next)
    {
        // Requests with no endpoint or a non-controller endpoint are never authenticated here.
        var action = context.GetEndpoint()?.Metadata.GetMetadata<ControllerActionDescriptor>();
        if (action is not null && !IsReceiverAction(action))
            Authenticate(context);
        return next();
    }

    internal static void Authenticate(HttpContext context)
    {
        var request = context.Request;
        // Any failed condition returns silently and leaves the current user unchanged, so later
        // authorization decides the outcome.
        if (context.User?.Identity?.IsAuthenticated == true || DesktopEditorHost.IsEnabled || WebEditorHost.IsEnabled
            || !request.IsHttps || context.Features.Get<ITlsHandshakeFeature>() is null
            || context.Connection.ClientCertificate is not { } certificate
            || AdminSecurityService.GetStandaloneAdminCertificateTrustBinding(certificate) is not { } trustBinding)
            return;
        var mutation = AdminRelayRules.IsMutation(request.Method);
        if (!Uri.TryCreate($"{request.Scheme}://{request.Host.Value}", UriKind.Absolute, out var origin)
            || !IsSameOriginOrNative(request, origin.GetLeftPart(UriPartial.Authority)))
        {
            // A read from another origin simply stays unauthenticated, but a mutation is rejected
            // outright.
            if (mutation)
                throw new UnauthorizedAccessException("Client certificate administrator changes require a same-origin request.");
            return;
        }
        var certificateFingerprint = certificate.GetCertHashString(HashAlgorithmName.SHA256);
        static string Joined(ReadOnlySpan<string> values) => string.Join("\n", values);
        // The newline separator keeps the three parts distinct, and a change to any of them yields
        // a different token.
        var csrfToken = Convert.ToHexString(HMACSHA256.HashData(CsrfKey,
            Encoding.UTF8.GetBytes(Joined([certificateFingerprint, origin.GetLeftPart(UriPartial.Authority), trustBinding]))));
        if (mutation)
        {
            var submitted = request.Headers["X-IntegrationHost-CSRF"];
            // Exactly one header value is required, and a null value or wrong length fails before
            // the constant-time comparison.
            if (submitted.Count != 1 || submitted[0]?.Length != csrfToken.Length
                || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(submitted[0]!), Encoding.UTF8.GetBytes(csrfToken)))
                throw new UnauthorizedAccessException("The client certificate administrator CSRF token is missing or invalid.");
        }
        // This is a per-request principal, never a cookie/session.
        context.Items[ProofItem] = new CertificateProof(certificate, csrfToken);
        // The non-empty authentication type makes IsAuthenticated true, and the certificate's
        // SHA-256 fingerprint becomes the name identifier.
        context.User = new ClaimsPrincipal(new ClaimsIdentity(
            [new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", certificateFingerprint)],
            "StandaloneAdminCertificate"));
    }

    /// <summary>A present Origin header must be the single same origin, and a present Sec-Fetch-Site
    /// header must be the single value "same-origin" or "none".</summary>
    private static bool IsSameOriginOrNative(HttpRequest request, string origin)
        => (request.Headers.Origin is not { Count: not 0 } origins
                || (origins is { Count: 1 } && string.Equals(origins[0], origin, StringComparison.OrdinalIgnoreCase)))
            && (request.Headers["Sec-Fetch-Site"] is not { Count: not 0 } fetch || (fetch is { Count: 1 } && fetch[0] is "same-origin" or "none"));

    /// <summary>
    /// Message-receiving endpoints never receive a certificate principal, whatever certificate is
    /// presented.
    /// </summary>
    private static bool IsReceiverAction(ControllerActionDescriptor action)
        => action.ControllerName is "WorkflowHost" && action.ActionName is "Process" or "ProcessMessage"
            || (action.ControllerName is "DravaZoWebConnections" && action.ActionName is "ReceiveHttp");

    private sealed record CertificateProof(X509Certificate2 Certificate, string CsrfToken);
}
