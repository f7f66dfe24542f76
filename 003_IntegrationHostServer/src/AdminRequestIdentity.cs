/*
 * Who a management request comes from, as the admin security service resolved it: how it was
 * authenticated (Password, OneTimeCode, ClientCertificate, NoAuthentication, AppService or OIDC),
 * whether it is a cookie session (and so must carry the session's CSRF token on changes), and for
 * OIDC the external issuer, subject and groups that permission policy is evaluated against.
 */
using System.Collections.Generic;

namespace IntegrationHost.Authorization;

public sealed record AdminRequestIdentity
{
    public bool IsAuthenticated { get; init; }
    public bool IsAdministrator { get; init; }
    public bool IsSessionAuthentication { get; init; }
    public bool IsRecoverySession { get; init; }
    public string AuthenticationMode { get; init; } = string.Empty;
    public string SessionId { get; init; } = string.Empty;
    public string CsrfToken { get; init; } = string.Empty;
    public string ExternalIssuer { get; init; } = string.Empty;
    public string ExternalSubject { get; init; } = string.Empty;
    public List<ExternalPrincipalRecord> Groups { get; init; } = new();
    public string DisplayName { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
}

/// <summary>A user or group of an external (OIDC) identity provider; PrincipalType is "User" or "Group".</summary>
public sealed class ExternalPrincipalRecord
{
    public string PrincipalType { get; set; } = string.Empty;
    public string PrincipalId { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
}
