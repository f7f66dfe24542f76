/*
 * Sign-in and sign-out of the admin pages (AdminAccessController). Onboarding tells a browser
 * before sign-in how this server can be reached (which sign-in methods are on, whether the licence
 * is valid); State tells it who it is. A one-time recovery code from the configurator opens a
 * recovery session (mode OneTimeCode); the code is used up. SSO sign-in starts at the configured
 * OIDC provider. Sign-out removes the caller's session. The security file keeps no password, so
 * password sign-in is never offered.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IntegrationHost.Authorization;
using IntegrationHost.Types;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        static bool IsDesktopEditorOnly => DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled;

        static bool HasConfiguredAuthentication(AdminSecurityState state)
            => IsLocalAccessWithoutSignInEnabled(state) || IsOidcConfigured(state)
                || (state.Providers.ClientCertificateAuthenticationEnabled && !string.IsNullOrEmpty(state.TrustedClientCertificateSha256));

        internal static AdminOnboardingState GetOnboardingState()
        {
            AdminSecurityState state = LoadSecurityState();
            EnsureProviderDefaults(state);
            bool configured = HasConfiguredAuthentication(state), codeLogin = !IsDesktopEditorOnly && !IsAppServiceAdminOnly;
            return new AdminOnboardingState
            {
                IsDesktopEditor = DesktopEditorHost.IsEnabled, IsLicenseValid = WorkflowHost.Instance.LicenseState == "valid",
                IsDevelopmentLicense = WorkflowHost.Instance.LicenseState != "valid", IsStandAlone = IsStandaloneEnvironment(),
                HasConfiguredAuthentication = configured, ClientCertificateAuthenticationEnabled = state.Providers.ClientCertificateAuthenticationEnabled,
                NoAuthenticationEnabled = state.Providers.NoAuthenticationEnabled, LocalAccessWithoutSignInEnabled = IsLocalAccessWithoutSignInEnabled(state),
                LocalAccessWithoutSignInActive = IsNoAuthenticationActive(state), SingleSignOnEnabled = state.OidcProvider.Enabled,
                ClientCertificateGateActive = state.Providers.ClientCertificateAuthenticationEnabled && !string.IsNullOrEmpty(state.TrustedClientCertificateSha256),
                SetupCodeRequired = !configured && codeLogin, SetupSessionActive = state.Sessions.Any(session => session.IsRecoverySession),
                OneTimeCodeLoginAvailable = codeLogin, RememberMeSupported = codeLogin, OidcLoginAvailable = IsOidcConfigured(state),
                InstanceName = WorkflowHost.Instance.InstanceName,
                NextStep = IsDesktopEditorOnly || IsNoAuthenticationActive(state) ? "Ready" : configured ? "SignIn" : "RecoveryCode",
                Message = configured || !codeLogin ? string.Empty : "No sign-in method is set up. Sign in with a recovery code from the configurator on the server."
            };
        }

        /// <summary>Who the caller is, with the request token its session's changes must carry; an unknown caller gets the ways to sign in.</summary>
        internal static AdminAuthState GetAuthState(string cookieHeader, bool requestAuthenticated)
        {
            AdminOnboardingState onboarding = GetOnboardingState();
            var auth = new AdminAuthState
            {
                BootstrapRequired = onboarding.SetupCodeRequired, OneTimeCodeLoginAvailable = onboarding.OneTimeCodeLoginAvailable,
                RememberMeSupported = onboarding.RememberMeSupported, OidcLoginAvailable = onboarding.OidcLoginAvailable,
                AllowWorkflowEditingByNonAdministrators = LoadSecurityState().AllowWorkflowEditingByNonAdministrators
            };
            AdminRequestIdentity identity;
            try
            {
                identity = ValidateAuthenticatedRequest(cookieHeader, requestAuthenticated, string.Empty, "GET");
            }
            catch (UnauthorizedAccessException exception)
            {
                auth.Message = exception.Message;
                return auth;
            }
            auth.IsAuthenticated = identity.IsAuthenticated;
            auth.IsAdministrator = identity.IsAdministrator;
            auth.IsRecoverySession = identity.IsRecoverySession;
            auth.HasWorkflowAccess = identity.IsAuthenticated;
            auth.AuthenticationMode = identity.AuthenticationMode;
            auth.CsrfToken = identity.CsrfToken ?? string.Empty;
            auth.DisplayName = identity.DisplayName ?? string.Empty;
            auth.Email = identity.Email ?? string.Empty;
            return auth;
        }

        /// <summary>Opens a recovery session with a live one-time code (group separators and case do not matter) and uses the code up.</summary>
        internal static AdminLoginSuccess LoginWithRecoveryCode(AdminLoginRequest request, string remoteAddress)
        {
            if (IsDesktopEditorOnly || IsAppServiceAdminOnly)
                throw new InvalidOperationException("Recovery codes are not used by this server.");
            string hash = HashValue((request?.Code ?? string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty).Trim().ToUpperInvariant());
            lock (SyncRoot)
            {
                AdminSecurityState state = LoadSecurityState();
                AdminRecoveryCodeRecord code = state.RecoveryCodes.FirstOrDefault(item => SsoSetupTokensEqual(item.CodeHash, hash));
                if (code == null)
                    throw new UnauthorizedAccessException("The code is not valid or has expired.");
                state.RecoveryCodes.Remove(code);
                var login = new AdminLoginSuccess { SessionToken = GenerateUrlToken(32), ExpiresUtc = DateTime.UtcNow.Add(request.RememberMe ? TimeSpan.FromDays(14) : TimeSpan.FromHours(8)) };
                state.Sessions.Add(new AdminSessionRecord
                {
                    SessionId = GenerateUrlToken(16), SessionTokenHash = HashValue(login.SessionToken), CsrfToken = GenerateUrlToken(32),
                    AuthenticationMode = "OneTimeCode", IsRecoverySession = true, CreatedUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow,
                    ExpiresUtc = login.ExpiresUtc, RemoteAddress = remoteAddress ?? string.Empty
                });
                SaveSecurityState(state);
                return login;
            }
        }

        /// <summary>Ends the caller's session; a change, so it must carry the session's request token.</summary>
        internal static void Logout(string cookieHeader, string csrfHeader)
        {
            lock (SyncRoot)
            {
                AdminSecurityState state = LoadSecurityState();
                AdminRequestIdentity session = ReadActualSessionIdentity(state, cookieHeader);
                if (session == null)
                    return;
                if (!SsoSetupTokensEqual(session.CsrfToken, csrfHeader))
                    throw new UnauthorizedAccessException("Authentication and a valid request token are required.");
                state.Sessions.RemoveAll(item => item.SessionId == session.SessionId);
                SaveSecurityState(state);
            }
        }

        /// <summary>Starts an SSO sign-in at the configured provider; the callback opens the session.</summary>
        internal static Task<OidcAuthorizationRequest> StartOidcLoginAsync(string returnUrl, bool rememberMe, string baseUrl)
        {
            AdminSecurityState state = LoadSecurityState();
            EnsureProviderDefaults(state);
            if (!IsOidcConfigured(state))
                throw new InvalidOperationException("SSO sign-in is not set up on this server.");
            return CreateOidcAuthorizationRequestAsync(returnUrl, false, baseUrl, rememberMe, null, false);
        }
    }
}
