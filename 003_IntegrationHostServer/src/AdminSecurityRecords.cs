/*
 * The records the admin security service keeps. AdminSecurityState is the security file of the
 * server (sign-in providers, sessions, the OIDC provider, legacy grants that seed a new permission
 * store, verified SSO identities, one-time recovery codes). The others live in memory: pending
 * OIDC sign-ins, SSO setup browsers, the reviewed system-database switch, and the fixtures that
 * tests put in place of the live state.
 */
using System;
using System.Collections.Generic;
using IntegrationHost.Authorization;
using IntegrationHost.Types;

namespace IntegrationHost.Server;

/// <summary>
/// Providers and OidcProvider start as new objects and every list as a new empty list, so a freshly
/// created state has no sessions, no grants and no sign-in provider switched on; LastOidcTestResult
/// is the only reference member left null.
/// </summary>
public sealed class AdminSecurityState
{
    public AdminAuthenticationProviders Providers { get; set; } = new();
    public OidcProviderState OidcProvider { get; set; } = new();
    public List<AdminSessionRecord> Sessions { get; set; } = new();
    /// <summary>
    /// Each entry keeps a code hash and an expiry rather than the code itself.
    /// </summary>
    public List<AdminRecoveryCodeRecord> RecoveryCodes { get; set; } = new();
    /// <summary>SHA-256 thumbprint of the client certificate trusted as administrator; empty when none.</summary>
    public string TrustedClientCertificateSha256 { get; set; } = string.Empty;
    public bool AllowWorkflowEditingByNonAdministrators { get; set; }
    public List<ExternalPrincipalRecord> KnownPrincipals { get; set; } = new();
    public List<ExternalPrincipalRecord> AdminGrants { get; set; } = new();
    public List<WorkflowAccessGrantRecord> WorkflowAccessGrants { get; set; } = new();
    public List<OidcVerifiedIdentityRecord> VerifiedOidcIdentities { get; set; } = new();
    /// <summary>
    /// Null until a test result is stored, so readers check it before use.
    /// </summary>
    public OidcTestResultRecord LastOidcTestResult { get; set; }
}

public sealed class AdminAuthenticationProviders
{
    /// <summary>
    /// Both switches default to false, so a new provider set turns on neither client-certificate
    /// nor no-authentication access.
    /// </summary>
    public bool ClientCertificateAuthenticationEnabled { get; set; }
    public bool NoAuthenticationEnabled { get; set; }
    /// <summary>Null in files written before the setting existed; NoAuthenticationEnabled then decides.</summary>
    public bool? LocalAccessWithoutSignInEnabled { get; set; }
}

public sealed class OidcProviderState
{
    public bool Enabled { get; set; }
    public string Authority { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ProtectedClientSecret { get; set; } = string.Empty;
    public string Scopes { get; set; } = string.Empty;
    public string SubjectClaimName { get; set; } = string.Empty;
    public string NameClaimName { get; set; } = string.Empty;
    public string EmailClaimName { get; set; } = string.Empty;
    public string GroupsClaimName { get; set; } = string.Empty;
    public string CallbackPath { get; set; } = string.Empty;
    /// <summary>Raised on every change of the sign-in settings, so sign-ins begun before it fail.</summary>
    public long AuthenticationGeneration { get; set; }
}

public sealed class AdminSessionRecord
{
    public string SessionId { get; set; } = string.Empty;
    /// <summary>
    /// The record holds a hash field for the token; the raw token is returned in
    /// AdminLoginSuccess.SessionToken, which AdminAccessController writes into the session cookie.
    /// </summary>
    public string SessionTokenHash { get; set; } = string.Empty;
    /// <summary>
    /// A cookie session's changes must carry this token; AdminAccessController.Logout reads it from
    /// the X-IntegrationHost-CSRF header.
    /// </summary>
    public string CsrfToken { get; set; } = string.Empty;
    public string AuthenticationMode { get; set; } = string.Empty;
    public bool IsRecoverySession { get; set; }
    /// <summary>
    /// These are DateTime values, which carry only a Kind and no offset; the Utc in the names is
    /// kept by whatever code sets them, not by the type.
    /// </summary>
    public DateTime CreatedUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public string RemoteAddress { get; set; } = string.Empty;
    public string ExternalIssuer { get; set; } = string.Empty;
    public string ExternalSubject { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public List<ExternalPrincipalRecord> ExternalGroups { get; set; } = new();
}

public sealed class AdminRecoveryCodeRecord
{
    public string CodeHash { get; set; } = string.Empty;
    public DateTime ExpiresUtc { get; set; }
}

public sealed class WorkflowAccessGrantRecord
{
    /// <summary>
    /// The principal fields copy the shape of ExternalPrincipalRecord (type, id, issuer, display
    /// name) without Email, inlined beside the workflow id.
    /// </summary>
    public Guid WorkflowId { get; set; }
    public string PrincipalType { get; set; } = string.Empty;
    public string PrincipalId { get; set; } = string.Empty;
    public string Issuer { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

public sealed class OidcVerifiedIdentityRecord
{
    public string ProviderFingerprint { get; set; } = string.Empty;
    public DateTime VerifiedUtc { get; set; }
    public ExternalPrincipalRecord User { get; set; }
    public List<ExternalPrincipalRecord> Groups { get; set; } = new();
}

public sealed class OidcTestResultRecord
{
    public bool Succeeded { get; set; }
    public string Message { get; set; } = string.Empty;
    public string ProviderAuthority { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public DateTime? TestedUtc { get; set; }
    public ExternalPrincipalRecord User { get; set; }
    public List<ExternalPrincipalRecord> Groups { get; set; } = new();
}

/// <summary>A sign-in sent to the OIDC provider and not yet come back; keyed by its state value.</summary>
public sealed class OidcPendingLoginRecord
{
    public string State { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string CodeVerifier { get; set; } = string.Empty;
    public string RedirectUri { get; set; } = string.Empty;
    public string ReturnUrl { get; set; } = string.Empty;
    public bool IsTest { get; set; }
    public bool RememberMe { get; set; }
    public long ProviderGeneration { get; set; }
    public DateTime ExpiresUtc { get; set; }
    /// <summary>
    /// The SsoSetup fields match SsoSetupStartBinding member for member (browser hash, origin,
    /// initiating session, attempt, local initiator, verify-only, provider generation and
    /// fingerprint, server, store, policy revision), so a start binding's values map onto them one
    /// to one.
    /// </summary>
    public bool SsoAdministratorSetup { get; set; }
    public string SsoSetupAttemptId { get; set; } = string.Empty;
    public bool SsoSetupVerifyOnly { get; set; }
    public string SsoSetupBrowserHash { get; set; } = string.Empty;
    public string SsoSetupOrigin { get; set; } = string.Empty;
    public string SsoSetupInitiatingSessionId { get; set; } = string.Empty;
    public bool SsoSetupLocalInitiator { get; set; }
    public long SsoSetupProviderGeneration { get; set; }
    public string SsoSetupProviderFingerprint { get; set; } = string.Empty;
    public string SsoSetupServerId { get; set; } = string.Empty;
    public string SsoSetupStoreId { get; set; } = string.Empty;
    public long SsoSetupPolicyRevision { get; set; }
}

public sealed class OidcAuthorizationRequest
{
    /// <summary>
    /// AdminAccessController.OidcLogin passes this to Redirect, not LocalRedirect, so it may be a
    /// full address on another host such as the provider's sign-in page.
    /// </summary>
    public string RedirectUrl { get; set; } = string.Empty;
}

public sealed class OidcAuthenticatedPrincipal
{
    public ExternalPrincipalRecord User { get; set; }
    public List<ExternalPrincipalRecord> Groups { get; set; } = new();
}

public sealed class AdminLoginSuccess
{
    public string SessionToken { get; set; } = string.Empty;
    /// <summary>
    /// The controller sets it as the cookie's Expires, converting DateTime to DateTimeOffset; that
    /// conversion reads any Kind other than Utc as local time, so a UTC value must carry
    /// DateTimeKind.Utc to land on the right instant.
    /// </summary>
    public DateTime ExpiresUtc { get; set; }
}

public sealed class OidcLoginCompletion
{
    public bool IsTest { get; set; }
    public string ReturnUrl { get; set; } = string.Empty;
    /// <summary>Null when no session was created (a test sign-in, or SSO sign-in switched off).</summary>
    public AdminLoginSuccess LoginSuccess { get; set; }
}

/// <summary>The in-memory record of one browser in SSO setup; keyed by the hash of its cookie.</summary>
public sealed class SsoSetupBrowser
{
    public string Hash { get; set; } = string.Empty;
    public string Csrf { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string InitiatingSessionId { get; set; } = string.Empty;
    public bool LocalInitiator { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public string ActiveAttemptId { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public ExternalPrincipalRecord VerifiedUser { get; set; }
    public List<ExternalPrincipalRecord> VerifiedGroups { get; set; } = new();
    public string VerifiedSessionId { get; set; } = string.Empty;
    public DateTime VerifiedUtc { get; set; }
    public long ProviderGeneration { get; set; }
    public string ProviderFingerprint { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
}

public sealed class SsoSetupStartBinding
{
    public string BrowserHash { get; set; } = string.Empty;
    public string Origin { get; set; } = string.Empty;
    public string InitiatingSessionId { get; set; } = string.Empty;
    public string AttemptId { get; set; } = string.Empty;
    public bool LocalInitiator { get; set; }
    public bool VerifyOnly { get; set; }
    public long ProviderGeneration { get; set; }
    public string ProviderFingerprint { get; set; } = string.Empty;
    public string ServerId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    public long PolicyRevision { get; set; }
}

/// <summary>PermissionStore.json: which store holds this server's permissions.</summary>
public sealed class PermissionHostConfiguration
{
    public string ServerId { get; set; } = string.Empty;
    public string StoreId { get; set; } = string.Empty;
    /// <summary>
    /// Starts as the enum value 0 until assigned; LegacyMigrationVersion likewise starts at 0.
    /// </summary>
    public PermissionStoreProvider Provider { get; set; }
    public string SqliteFileName { get; set; } = string.Empty;
    public string ProtectedConnectionString { get; set; } = string.Empty;
    public bool FollowsSystemDatabase { get; set; }
    public string SystemDatabaseConnectionDigest { get; set; } = string.Empty;
    public int LegacyMigrationVersion { get; set; }
}

/// <summary>What a system database holds for permissions: its store id (empty: none) and this server's policy (null: not registered).</summary>
public sealed class PermissionDatabaseTarget
{
    public PermissionStoreProvider Provider { get; set; }
    public string StoreId { get; set; } = string.Empty;
    public PermissionSnapshot Snapshot { get; set; }
    public string SqliteFileName { get; set; } = string.Empty;
}

public sealed class PermissionPendingSystemDatabase
{
    public string Token { get; set; } = string.Empty;
    public string ActorId { get; set; } = string.Empty;
    public DateTime ExpiresUtc { get; set; }
    public bool RecoveryAdministratorReset { get; set; }
    public string RecoverySessionId { get; set; } = string.Empty;
    public string LocalPasswordSessionId { get; set; } = string.Empty;
    public PermissionSnapshot Source { get; set; }
    public string SourceConnection { get; set; } = string.Empty;
    public string SourceConfigurationDigest { get; set; } = string.Empty;
    public string RawConnection { get; set; } = string.Empty;
    public string ResolvedConnection { get; set; } = string.Empty;
    public PermissionDatabaseTarget Target { get; set; }
}

/// <summary>
/// The attachment code reads Attachments, TargetSnapshots and RelayHandler from
/// PermissionFixture.Value and falls back to the file, the peer and the HTTP call when a member is
/// null.
/// </summary>
public sealed class PermissionTestContext
{
    public PermissionSnapshot Snapshot { get; set; }
    public AdminRequestIdentity Identity { get; set; }
    public AdminSecurityState SecurityState { get; set; }
    public Func<PermissionSnapshot> SnapshotSource { get; set; }
    /// <summary>
    /// LoadAttachments turns each entry into a stored attachment whose Name is its Id and whose URL
    /// and credential stay empty.
    /// </summary>
    public List<AttachedServerRecord> Attachments { get; set; }
    /// <summary>
    /// Looked up by attachment Id; a missing key throws InvalidOperationException, which
    /// ExecuteGatewayAsync answers with 403 and CanAccessAttachedServer with false. Once this
    /// dictionary is set, the relay is not used to fetch snapshots.
    /// </summary>
    public Dictionary<string, PermissionSnapshot> TargetSnapshots { get; set; }
    /// <summary>
    /// RelayToAttachedServerAsync calls it only after the allowed-request and current-attachment
    /// checks, so a fixture still meets those rejections and no real HTTP call is made.
    /// </summary>
    public Func<AttachmentSnapshot, AdminRelayRequest, AdminRelayResponse> RelayHandler { get; set; }
}

public sealed class PermissionFixtureScope : IDisposable
{
    Action restore;
    public PermissionFixtureScope(Action restore) => this.restore = restore;
    /// <summary>
    /// Runs restore at most once: the field is cleared after the first call, so a second Dispose
    /// does nothing, and a null restore is skipped.
    /// </summary>
    public void Dispose()
    {
        restore?.Invoke();
        restore = null;
    }
}

/// <summary>Stands in for the permission configuration, store, clock and system database setting in tests.</summary>
public sealed class SystemDatabaseTestContext
{
    public PermissionHostConfiguration Configuration { get; set; }
    public PermissionHostConfiguration PersistedConfiguration { get; set; }
    public IPermissionStore Store { get; set; }
    /// <summary>
    /// Defaults to the real clock; a test replaces it to fix the time.
    /// </summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
    public LogSetting Setting { get; set; } = new();
    public Action<LogSetting> BeforeSaveSetting { get; set; }
    public Action BeforePublishConfiguration { get; set; }
    /// <summary>
    /// Defaults to returning the string unchanged, while ValidateExternalSqlConnection defaults to
    /// null.
    /// </summary>
    public Func<string, string> ResolveConnection { get; set; } = value => value;
    public Func<string, string> ValidateExternalSqlConnection { get; set; }
    /// <summary>The databases a resolved connection string reaches, by that string.</summary>
    public Dictionary<string, PermissionStoreOptions> Databases { get; set; } = new();
}

public sealed class AttachedServerRecord
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Copied into the stored attachment that LoadAttachments builds, so RequireCurrentAttachment
    /// compares callers' snapshots with this value.
    /// </summary>
    public long TrustGeneration { get; set; }
}

public sealed class AttachmentSnapshot
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// ExecuteGatewayAsync compares this number, formatted with the invariant culture, to the
    /// caller's string: a generation of 3 matches "3" but "03" gets 409. SaveAttachment raises the
    /// stored value by one on each save, so a new attachment starts at 1.
    /// </summary>
    public long TrustGeneration { get; set; }
}

public sealed class AdminRelayRequest
{
    /// <summary>
    /// Defaults to GET; RelayToAttachedServerAsync still rejects any method and path pair that
    /// AdminRelayRules.IsAllowedRequest refuses.
    /// </summary>
    public string Method { get; set; } = "GET";
    public string Path { get; set; } = string.Empty;
    public string QueryString { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty; the relay attaches a body when it has bytes or the method is a mutation, so a
    /// mutation always sends content, empty or not.
    /// </summary>
    public byte[] BodyBytes { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; }
    public string Accept { get; set; }
    /// <summary>
    /// A default CancellationToken never cancels, so a request built without one runs until the
    /// HttpClient's 100-second timeout.
    /// </summary>
    public System.Threading.CancellationToken Cancellation { get; set; }
}

public sealed class AdminRelayResponse
{
    /// <summary>
    /// Carries the peer's status as is; an HttpRequestException becomes 502 with a plain-text
    /// message, and ExecuteGatewayAsync's own refusals use codes such as 400, 403, 404 and 409.
    /// </summary>
    public int StatusCode { get; set; }
    public string ContentType { get; set; }
    public byte[] ContentBytes { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Derives from InvalidOperationException, so handlers that catch that type, such as the filters in
/// OidcCallback and ExecuteGatewayAsync, also catch this exception.
/// </summary>
public sealed class AdminAuthenticationPolicyException : InvalidOperationException
{
    public AdminAuthenticationPolicyException(string message) : base(message) { }
}
