/*
 * The shared state of the admin security service and the resolution of a request's caller. The
 * security file (AdminSecurity.json in the security directory) is read afresh for each decision
 * and written through AtomicSecurityFile. A request is resolved in this order: the desktop editor
 * (its single local user is the administrator), a cookie session, a principal that ASP.NET Core
 * already authenticated (App Service sign-in, or a trusted administrator client certificate), and
 * local access without sign-in. Session requests that change something must carry the session's
 * CSRF token. An OIDC session counts only while its user is admitted by permission policy, and is
 * an administrator only when policy grants Server.Administer.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using DravaZo.Functions;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Newtonsoft.Json;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        internal const string SessionCookieName = "IntegrationHostAdminSession";
        internal const string SsoSetupCookieName = "IntegrationHostSsoSetup";
        internal const string PrincipalTypeUser = "User";
        internal const string PrincipalTypeGroup = "Group";

        static readonly object SyncRoot = new object();
        static readonly Dictionary<string, SsoSetupBrowser> SsoSetupBrowsers = new Dictionary<string, SsoSetupBrowser>(StringComparer.Ordinal);
        static readonly AsyncLocal<PermissionTestContext> PermissionFixture = new AsyncLocal<PermissionTestContext>();
        static readonly AsyncLocal<SystemDatabaseTestContext> SystemDatabaseFixture = new AsyncLocal<SystemDatabaseTestContext>();
        static readonly AsyncLocal<bool> ApplyingSystemDatabase = new AsyncLocal<bool>();
        static readonly AzureAppServiceSecurityStorage azureSecurityStorage = AzureAppServiceSecurityStorage.FromEnvironment();
        static IPermissionStore permissionStore;
        static PermissionHostConfiguration permissionConfiguration;
        static PermissionPendingSystemDatabase pendingSystemDatabase;
        internal static int PermissionSnapshotReads;

        /// <summary>The context of one SSO setup request, as PermissionSsoSetupController sees the transport.</summary>
        internal sealed class PermissionSsoSetupContext
        {
            public AdminRequestIdentity Actor { get; set; }
            public string CookieHeader { get; set; } = string.Empty;
            public bool TrustedLocal { get; set; }
            public bool SecureOrLoopbackOrigin { get; set; }
            public string Origin { get; set; } = string.Empty;
            public bool CrossSite { get; set; }
        }

        internal static string SecurityDirectoryPath => azureSecurityStorage?.DirectoryPath ?? Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "Landario", "AdminSecurity");
        static string SecurityStatePath => Path.Combine(SecurityDirectoryPath, "AdminSecurity.json");
        static string OidcSecretKeyPath => Path.Combine(SecurityDirectoryPath, "AdminSecret.key");
        static void EnsureSecurityDirectory() => AdminSecurityStorageDirectory.EnsureSecureForCreation(SecurityDirectoryPath);

        static AppServiceHosting CurrentAppServiceHosting => azureSecurityStorage?.Hosting;
        /// <summary>On App Service the host keeps no permission store of its own: its App Service administrators manage it.</summary>
        static bool IsAppServiceAdminOnly => azureSecurityStorage != null;
        static bool IsAppServiceAdministrator(AdminRequestIdentity identity)
            => identity?.IsAuthenticated == true && identity.IsAdministrator && identity.AuthenticationMode == "AppService";
        /// <summary>A server installed on its own: neither an editor's back end nor an App Service site.</summary>
        static bool IsStandaloneEnvironment() => !DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled && CurrentAppServiceHosting == null;

        static void RequireRoleStorageAvailable()
        {
            if (PermissionFixture.Value != null)
                return;
            if (DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled)
                throw new InvalidOperationException("Permissions are not used by the desktop editor.");
            if (IsAppServiceAdminOnly)
                throw new InvalidOperationException("On App Service this server is managed by its App Service administrators; permissions are not available.");
        }

        static AdminSecurityState LoadSecurityState()
        {
            lock (SyncRoot)
            {
                AdminSecurityState state = File.Exists(SecurityStatePath)
                    ? JsonConvert.DeserializeObject<AdminSecurityState>(AtomicSecurityFile.ReadRequiredText(SecurityStatePath, azureSecurityStorage)) ?? throw new InvalidDataException("The admin security file is invalid.")
                    : new AdminSecurityState();
                state.Providers ??= new AdminAuthenticationProviders();
                state.OidcProvider ??= new OidcProviderState();
                state.Sessions ??= new List<AdminSessionRecord>();
                state.RecoveryCodes ??= new List<AdminRecoveryCodeRecord>();
                state.Sessions.RemoveAll(session => session.ExpiresUtc <= DateTime.UtcNow);
                state.RecoveryCodes.RemoveAll(code => code.ExpiresUtc <= DateTime.UtcNow);
                return state;
            }
        }

        static void SaveSecurityState(AdminSecurityState state)
        {
            // A test fixture's state stays in memory.
            if (state != null && ReferenceEquals(PermissionFixture.Value?.SecurityState, state))
                return;
            lock (SyncRoot)
                AtomicSecurityFile.WriteAllText(SecurityStatePath, JsonConvert.SerializeObject(state, Formatting.Indented), null, azureSecurityStorage);
        }

        static string HashValue(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));

        static string GenerateUrlToken(int byteCount) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(byteCount));

        static T ClonePermissionValue<T>(T value) => value == null ? default : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));

        static ExternalPrincipalRecord ClonePrincipal(ExternalPrincipalRecord principal) => ClonePermissionValue(principal);

        static bool IsLocalAccessWithoutSignInEnabled(AdminSecurityState state)
            => state.Providers.LocalAccessWithoutSignInEnabled ?? state.Providers.NoAuthenticationEnabled;

        /// <summary>Local access without sign-in takes effect only on a standalone server.</summary>
        static bool IsNoAuthenticationActive(AdminSecurityState state) => IsLocalAccessWithoutSignInEnabled(state) && IsStandaloneEnvironment();

        internal static AdminRequestIdentity ValidateAuthenticatedRequest(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method)
            => ValidateRequest(cookieHeader, requestAuthenticated, csrfHeader, method, true);

        /// <summary>As ValidateAuthenticatedRequest, but a session's last-seen time is not updated.</summary>
        internal static AdminRequestIdentity ValidateAuthenticatedRequestNoTouch(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method)
            => ValidateRequest(cookieHeader, requestAuthenticated, csrfHeader, method, false);

        internal static AdminRequestIdentity ValidateAdministratorRequest(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method)
            => RequireAdministrator(ValidateAuthenticatedRequest(cookieHeader, requestAuthenticated, csrfHeader, method));

        internal static AdminRequestIdentity ValidateAdministratorRequestNoTouch(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method)
            => RequireAdministrator(ValidateAuthenticatedRequestNoTouch(cookieHeader, requestAuthenticated, csrfHeader, method));

        static AdminRequestIdentity RequireAdministrator(AdminRequestIdentity identity)
            => identity.IsAdministrator ? identity : throw new UnauthorizedAccessException("Administrator access is required.");

        static AdminRequestIdentity ValidateRequest(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method, bool touch)
        {
            if (DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled)
                return new AdminRequestIdentity { IsAuthenticated = true, IsAdministrator = true, AuthenticationMode = "NoAuthentication" };
            AdminRequestIdentity session;
            AdminSecurityState state;
            lock (SyncRoot)
            {
                state = LoadSecurityState();
                session = ReadActualSessionIdentity(state, cookieHeader);
                if (session != null)
                {
                    if (AdminRelayRules.IsMutation(method) && !SsoSetupTokensEqual(session.CsrfToken, csrfHeader))
                        throw new UnauthorizedAccessException("Authentication and a valid request token are required.");
                    AdminSessionRecord record = state.Sessions.First(item => item.SessionId == session.SessionId);
                    if (touch && record.LastSeenUtc.AddMinutes(1) < DateTime.UtcNow)
                    {
                        record.LastSeenUtc = DateTime.UtcNow;
                        SaveSecurityState(state);
                    }
                    session = session with { DisplayName = record.DisplayName ?? string.Empty, Email = record.Email ?? string.Empty };
                }
            }
            if (session != null && session.AuthenticationMode == "OIDC")
            {
                // An OIDC user needs admission by policy; its administrator flag comes from policy too.
                if (!HasPermissionAdmission(session))
                    throw new UnauthorizedAccessException("This SSO account has no access to this server.");
                return session with { IsAdministrator = IsPermissionAdministrator(session) };
            }
            if (session != null)
                return session;
            // Only the App Service sign-in and the administrator client certificate authenticate a
            // request for management; another principal (an MCP client) is not an administrator.
            if (requestAuthenticated && (IsAppServiceAdminOnly || (state.Providers.ClientCertificateAuthenticationEnabled && !string.IsNullOrEmpty(state.TrustedClientCertificateSha256))))
                return new AdminRequestIdentity { IsAuthenticated = true, IsAdministrator = true, AuthenticationMode = IsAppServiceAdminOnly ? "AppService" : "ClientCertificate" };
            if (IsNoAuthenticationActive(state))
                return new AdminRequestIdentity { IsAuthenticated = true, IsAdministrator = true, AuthenticationMode = "NoAuthentication" };
            throw new UnauthorizedAccessException("Sign in to manage this server.");
        }

        /// <summary>
        /// The trust binding of an administrator client certificate: set only while client
        /// certificate sign-in is on and the certificate, within its validity, is the trusted one.
        /// </summary>
        internal static string GetStandaloneAdminCertificateTrustBinding(X509Certificate2 certificate)
        {
            AdminSecurityState state = LoadSecurityState();
            string trusted = state.TrustedClientCertificateSha256 ?? string.Empty;
            if (!state.Providers.ClientCertificateAuthenticationEnabled || trusted.Length == 0 || certificate == null
                || certificate.NotBefore > DateTime.Now || certificate.NotAfter < DateTime.Now
                || !SsoSetupTokensEqual(trusted.ToUpperInvariant(), certificate.GetCertHashString(HashAlgorithmName.SHA256)))
                return null;
            return "sha256:" + trusted.ToUpperInvariant();
        }

        /// <summary>
        /// Called by the configurator on the server's own machine: a one-time recovery code, valid
        /// for an hour, of which only the hash is kept. At most five codes are live at once.
        /// </summary>
        public static string GenerateRecoveryCodeFromLocalTool()
        {
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            string code = string.Join("-", Enumerable.Range(0, 5).Select(_ => new string(Enumerable.Range(0, 4).Select(__ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray())));
            lock (SyncRoot)
            {
                EnsureSecurityDirectory();
                AdminSecurityState state = LoadSecurityState();
                state.RecoveryCodes.Add(new AdminRecoveryCodeRecord { CodeHash = HashValue(code.Replace("-", string.Empty)), ExpiresUtc = DateTime.UtcNow.AddHours(1) });
                state.RecoveryCodes = state.RecoveryCodes.OrderByDescending(item => item.ExpiresUtc).Take(5).ToList();
                SaveSecurityState(state);
            }
            return code;
        }

        /// <summary>Creates an OIDC session in state (the caller saves it) and returns its raw token.</summary>
        static AdminLoginSuccess CreateOidcSession(AdminSecurityState state, ExternalPrincipalRecord user, List<ExternalPrincipalRecord> groups, string remoteAddress, bool rememberMe)
        {
            var login = new AdminLoginSuccess { SessionToken = GenerateUrlToken(32), ExpiresUtc = DateTime.UtcNow.Add(rememberMe ? TimeSpan.FromDays(14) : TimeSpan.FromHours(8)) };
            state.Sessions.Add(new AdminSessionRecord
            {
                SessionId = GenerateUrlToken(16), SessionTokenHash = HashValue(login.SessionToken), CsrfToken = GenerateUrlToken(32),
                AuthenticationMode = "OIDC", CreatedUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow, ExpiresUtc = login.ExpiresUtc,
                RemoteAddress = remoteAddress ?? string.Empty, ExternalIssuer = user.Issuer, ExternalSubject = user.PrincipalId,
                DisplayName = user.DisplayName ?? string.Empty, Email = user.Email ?? string.Empty,
                ExternalGroups = (groups ?? new List<ExternalPrincipalRecord>()).Select(ClonePrincipal).ToList()
            });
            return login;
        }

        /// <summary>Who made a permission change, as the store's audit records it; stable across the requests of one caller.</summary>
        static PermissionAuditActor PermissionActor(AdminRequestIdentity actor)
        {
            if (actor?.AuthenticationMode == "OIDC")
                return new PermissionAuditActor("oidc:" + actor.ExternalIssuer + "\u001F" + actor.ExternalSubject);
            return new PermissionAuditActor(string.IsNullOrEmpty(actor?.SessionId) ? "local:" + actor?.AuthenticationMode : "session:" + actor.SessionId);
        }

        /// <summary>Any authenticated administrator whose rights do not come from permission policy.</summary>
        static bool IsIndependentLocalAdministrator(AdminRequestIdentity actor)
            => actor?.IsAuthenticated == true && actor.IsAdministrator && !string.Equals(actor.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase);

        /// <summary>A signed-in local administrator session: password, or a recovery session.</summary>
        static bool IsLocalPasswordRecoveryAdministrator(AdminRequestIdentity actor)
            => IsIndependentLocalAdministrator(actor) && actor.IsSessionAuthentication && !string.IsNullOrEmpty(actor.SessionId)
                && (actor.IsRecoverySession || actor.AuthenticationMode == "Password");

        internal static bool CanUseMcp(AdminRequestIdentity identity)
            => CanCapabilityForIdentity(identity, PermissionResourceKind.Server, PermissionsServerId, "Mcp.Use");

        /// <summary>A draft scope per caller: a relayed caller by its relay token, a local one by how and as whom it signed in.</summary>
        internal static string CreateWorkflowDesignerDraftScopeId(AdminRequestIdentity identity, string relayToken, bool isRelayed)
            => HashValue(isRelayed
                ? "relay\u001F" + relayToken
                : "local\u001F" + identity?.AuthenticationMode + "\u001F" + identity?.ExternalIssuer + "\u001F" + identity?.ExternalSubject);
    }
}
