/*
 * The principal boundary of a designer document: who, across servers, owns a protected draft. A
 * local caller's boundary is "wdp1:" and the SHA-256 hex of how and as whom it signed in; a server
 * that relays a designer request for its caller sends that caller's boundary as a claim of the
 * relayed principal, so the caller keeps one boundary on every server it reaches.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.Authorization;

namespace IntegrationHost.Server;

internal static class WorkflowDesignerServerDocumentSecurity
{
    internal static string BuildPrincipalBoundary(AdminRequestIdentity identity)
    {
        if (identity?.IsAuthenticated != true)
            throw new UnauthorizedAccessException("Authentication is required.");
        var text = string.Join("\u001F", identity.AuthenticationMode, identity.ExternalIssuer, identity.ExternalSubject);
        return "wdp1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }
}

internal static class AdminRelayPrincipalFactory
{
    /// <summary>The claim of a relayed principal that carries its caller's designer boundary.</summary>
    internal const string WorkflowDesignerPrincipalClaim = "wd_principal";

    internal static bool TryGetWorkflowDesignerPrincipalToken(ClaimsPrincipal user, out string token)
    {
        token = user?.FindFirst(WorkflowDesignerPrincipalClaim)?.Value;
        return token != null;
    }
}
