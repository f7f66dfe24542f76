/*
 * Runs the browser-bound flow that lets an administrator verify an SSO identity and optionally
 * make it a server administrator. A status call issues a random browser cookie whose hash keys an
 * in-memory setup record. A start call checks that record's CSRF token and origin, then snapshots
 * the provider settings, permission store and initiator onto the pending sign-in. On the provider
 * callback, every part of that snapshot is checked again before the administrator assignment is
 * saved. A verified, bound SSO session can then switch off local access without sign-in. All
 * shared state is read and changed under SyncRoot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using IntegrationHost.Authorization;
using IntegrationHost.Certificates;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Types;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.SqlClient;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        /// <summary>
        /// Returns setup status and, when the caller is eligible and has no live setup record,
        /// creates one. newCookie is null unless a record was created. It then holds the raw token,
        /// which the caller must send as the setup cookie; only its hash is kept in memory.
        /// </summary>
        internal static PermissionSsoSetupStatus GetPermissionSsoSetupStatus(
            PermissionSsoSetupContext context, out string newCookie)
        {
            // One lock covers loading state, pruning, lookup and insertion, so two concurrent
            // requests cannot both see no record and create two.
            lock (SyncRoot)
            {
                newCookie = null;
                var state = LoadSsoSetupState();
                EnsureProviderDefaults(state);
                // Expired records are dropped before the lookup and the capacity check below, so
                // they neither match nor take up room.
                PruneSsoSetupBrowsers();
                var snapshot = GetPermissionSnapshot();
                var browser = FindSsoSetupBrowser(context.CookieHeader);
                bool eligible = CanInitiateSsoSetup(context, state);
                // A cross-site request never gets a new record, even when the caller is otherwise
                // eligible.
                if (browser == null && eligible && !context.CrossSite)
                {
                    string browserToken = GenerateUrlToken(32);
                    var actual = ReadActualSessionIdentity(state, context.CookieHeader);
                    browser = new SsoSetupBrowser
                    {
                        Hash = HashValue(browserToken), Csrf = GenerateUrlToken(32),
                        Origin = context.Origin,
                        InitiatingSessionId = actual?.SessionId ?? string.Empty,
                        LocalInitiator = actual == null || string.Equals(actual.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase),
                        ExpiresUtc = DateTime.UtcNow.AddMinutes(10)
                    };
                    // At 128 records, the one with the earliest expiry is evicted, so the map
                    // never holds more than 128 entries after the add.
                    if (SsoSetupBrowsers.Count >= 128)
                        SsoSetupBrowsers.Remove(SsoSetupBrowsers.OrderBy(p => p.Value.ExpiresUtc).First().Key);
                    SsoSetupBrowsers.Add(browser.Hash, browser);
                    newCookie = browserToken;
                }
                return BuildSsoSetupStatus(context, state, snapshot, browser, eligible);
            }
        }

        /// <summary>
        /// Builds the status from the browser's record, which may be null, together with the
        /// current state and permission snapshot; it does not change anything. The message shows
        /// the record's error first, then a missing provider configuration, then a missing verified
        /// identity, and otherwise stays empty.
        /// </summary>
        private static PermissionSsoSetupStatus BuildSsoSetupStatus(
            PermissionSsoSetupContext context, AdminSecurityState state, PermissionSnapshot snapshot,
            SsoSetupBrowser binding, bool eligible)
        {
            bool configured = IsSsoSetupProviderConfigured(state.OidcProvider);
            string fingerprint = SsoSetupProviderFingerprint(state.OidcProvider);
            bool hasVerifiedIdentity = CurrentVerifiedOidcSubjects(state, false).Any();
            // The verification counts only while all of these hold: the record is live, the
            // verification is under 10 minutes old, and the provider generation, fingerprint,
            // server and store still match those recorded at verification. The user and groups
            // must also still evaluate as administrator under the current snapshot. A provider
            // edit or store switch after verification therefore clears it.
            bool administratorVerified = binding != null && binding.VerifiedUser != null
                && binding.ExpiresUtc > DateTime.UtcNow && binding.VerifiedUtc.AddMinutes(10) > DateTime.UtcNow
                && binding.ProviderGeneration == state.OidcProvider.AuthenticationGeneration
                && string.Equals(binding.ProviderFingerprint, fingerprint, StringComparison.Ordinal)
                && string.Equals(binding.ServerId, snapshot.ServerId, StringComparison.Ordinal)
                && string.Equals(binding.StoreId, snapshot.StoreId, StringComparison.Ordinal)
                && HasSsoAdministrator(snapshot, binding.VerifiedUser, binding.VerifiedGroups);
            var actual = ReadActualSessionIdentity(state, context.CookieHeader);
            // Disabling also needs the current request to come from the very OIDC session that was
            // created during verification, not just any session of the same user.
            bool canDisable = administratorVerified && state.OidcProvider.Enabled
                && IsBoundSsoAdministratorSession(actual, binding.VerifiedSessionId, binding.VerifiedUser, snapshot);
            Boolean noAuthenticationEnabled = IsLocalAccessWithoutSignInEnabled(state);
            return new PermissionSsoSetupStatus
            {
                ProviderConfigured = configured, SsoEnabled = state.OidcProvider.Enabled,
                HasVerifiedIdentity = hasVerifiedIdentity,
                CanStartSetup = configured && eligible && binding != null,
                LocalAccessWithoutSignInEnabled = noAuthenticationEnabled,
                LocalAccessWithoutSignInActive = IsNoAuthenticationActive(state),
                AdministratorVerified = administratorVerified,
                DisplayName = administratorVerified ? binding.VerifiedUser.DisplayName ?? string.Empty : string.Empty,
                CanDisableLocalAccess = noAuthenticationEnabled && IsStandaloneEnvironment() && canDisable,
                CsrfToken = (binding != null ? binding.Csrf : null) ?? string.Empty,
                Error = !string.IsNullOrEmpty(binding != null ? binding.Error : null),
                Message = !string.IsNullOrEmpty(binding != null ? binding.Error : null) ? binding.Error
                    : (!configured ? "Configure SSO before assigning external users and groups."
                    : (!hasVerifiedIdentity ? "Use Test sign-in or Set up my SSO administrator to discover a verified identity." : string.Empty))
            };
        }

        /// <summary>
        /// Begins a setup attempt for the cookie's record and returns the provider redirect URL.
        /// The binding is captured under the lock, but the authorization request is created after
        /// the lock is released, because an await cannot run inside a lock statement.
        /// </summary>
        internal static async Task<PermissionSsoSetupStartResponse> StartPermissionSsoSetupAsync(
            PermissionSsoSetupContext context, PermissionSsoSetupStartRequest request)
        {
            SsoSetupStartBinding start;
            lock (SyncRoot)
            {
                var state = LoadSsoSetupState();
                EnsureProviderDefaults(state);
                // The cookie, origin and CSRF token are checked before eligibility, so a request
                // from another browser fails here whatever its privileges.
                var browser = RequireSsoSetupBrowser(context, request?.CsrfToken);
                if (!CanInitiateSsoSetup(context, state)) throw new UnauthorizedAccessException(
                    "Use a local administrator or an authenticated setup or recovery session to start SSO setup.");
                // The second argument passes VerifyOnly, the flag for runs that test sign-in
                // without saving an administrator assignment.
                ValidateOidcProvider(state.OidcProvider, request?.VerifyOnly == true);
                var snapshot = GetPermissionSnapshot();
                var actual = ReadActualSessionIdentity(state, context.CookieHeader);
                // Only a session that is not OIDC counts as the initiating session. For a local
                // caller or an OIDC session the id is empty, and the attempt is marked as a local
                // initiator.
                browser.InitiatingSessionId = actual != null && actual.AuthenticationMode != "OIDC" ? actual.SessionId : string.Empty;
                browser.LocalInitiator = string.IsNullOrEmpty(browser.InitiatingSessionId);
                // These resets discard any earlier verification for this browser, so a new attempt
                // never inherits a previous result.
                browser.Error = string.Empty;
                browser.VerifiedUser = null;
                browser.VerifiedSessionId = string.Empty;
                // A fresh attempt id makes any earlier pending callback for this browser fail the
                // attempt check in ValidateSsoSetupBrowserBinding.
                browser.ActiveAttemptId = Guid.NewGuid().ToString("N");
                // This copy of the provider generation, fingerprint, server, store and policy
                // revision is what the callback compares against to detect changes made during
                // sign-in.
                start = new SsoSetupStartBinding
                {
                    BrowserHash = browser.Hash, Origin = browser.Origin,
                    InitiatingSessionId = browser.InitiatingSessionId, AttemptId = browser.ActiveAttemptId,
                    LocalInitiator = browser.LocalInitiator, VerifyOnly = request?.VerifyOnly == true,
                    ProviderGeneration = state.OidcProvider.AuthenticationGeneration,
                    ProviderFingerprint = SsoSetupProviderFingerprint(state.OidcProvider),
                    ServerId = snapshot.ServerId, StoreId = snapshot.StoreId, PolicyRevision = snapshot.Revision
                };
            }
            try
            {
                var redirect = await CreateOidcAuthorizationRequestAsync(
                    "permissions", true, context.Origin, false, start, false).ConfigureAwait(false);
                return new PermissionSsoSetupStartResponse { RedirectUrl = redirect.RedirectUrl };
            }
            catch
            {
                // The error is stored on the browser's record, if it still exists, so the next
                // status call can show it. The original exception is replaced by a generic
                // message.
                lock (SyncRoot)
                    if (SsoSetupBrowsers.TryGetValue(start.BrowserHash, out var pending))
                        pending.Error = "SSO setup could not start. Check the provider settings and try again.";
                throw new InvalidOperationException("SSO setup could not start. Check the provider settings and try again.");
            }
        }

        /// <summary>
        /// Returns the current status and, when DisableLocalAccess is requested, switches off local
        /// access without sign-in. That switch happens only if the freshly built status allows it.
        /// </summary>
        internal static PermissionSsoSetupStatus CompletePermissionSsoSetup(
            PermissionSsoSetupContext context, PermissionSsoSetupCompleteRequest request)
        {
            lock (SyncRoot)
            {
                // The record is checked before anything else, so a missing or mismatched CSRF
                // token fails even for a plain status read.
                var browser = RequireSsoSetupBrowser(context, request?.CsrfToken);
                var state = LoadSsoSetupState();
                var snapshot = GetPermissionSnapshot();
                var status = BuildSsoSetupStatus(context, state, snapshot, browser,
                    CanInitiateSsoSetup(context, state));
                if (request?.DisableLocalAccess == true)
                {
                    if (!status.CanDisableLocalAccess) throw new InvalidOperationException(
                        "Verify a working SSO administrator session before turning off local access without sign-in.");
                    state.Providers.LocalAccessWithoutSignInEnabled = false;
                    // Both flags are written to the same false value, which keeps them in step.
                    state.Providers.NoAuthenticationEnabled = state.Providers.LocalAccessWithoutSignInEnabled.Value;
                    SaveSecurityState(state);
                    // The status is rebuilt after saving, so the response reflects that local
                    // access is now off.
                    status = BuildSsoSetupStatus(context, state, GetPermissionSnapshot(), browser,
                        CanInitiateSsoSetup(context, state));
                }
                return status;
            }
        }

        /// <summary>
        /// Adapts a request context to the flag-based overload. A null context makes every flag
        /// false, and since Actor is then null the result is false.
        /// </summary>
        private static bool CanInitiateSsoSetup(PermissionSsoSetupContext context, AdminSecurityState state)
            => CanInitiateSsoSetup(
                context?.Actor, ReadActualSessionIdentity(state, context?.CookieHeader),
                context?.TrustedLocal == true, context?.SecureOrLoopbackOrigin == true,
                context?.CrossSite == true, IsStandaloneEnvironment());

        /// <summary>
        /// Decides whether a caller may start setup. The caller must be an authenticated
        /// administrator on a same-site request. With a non-OIDC session login, the origin must be
        /// secure or the request trusted-local. Otherwise, only a trusted-local caller in a
        /// standalone environment acting in NoAuthentication mode qualifies. For example, an
        /// OIDC-session administrator on a secure origin who is not local falls through to the last
        /// rule and gets false.
        /// </summary>
        internal static bool CanInitiateSsoSetup(
            AdminRequestIdentity actor, AdminRequestIdentity actualSession,
            bool trustedLocal, bool secure, bool crossSite, bool standalone)
        {
            if (actor?.IsAuthenticated != true || !actor.IsAdministrator || crossSite) return false;
            if (actualSession?.IsAuthenticated == true && actualSession.IsSessionAuthentication
                && !string.Equals(actualSession.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase))
                return secure || trustedLocal;
            return trustedLocal && standalone && string.Equals(actor.AuthenticationMode, "NoAuthentication", StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps the cookie to its record by hashing the raw token. A missing cookie, an unknown
        /// hash or an expired record all yield null.
        /// </summary>
        private static SsoSetupBrowser FindSsoSetupBrowser(string cookieHeader)
        {
            string browserToken = AdminCookieHelper.GetCookieValue(cookieHeader, SsoSetupCookieName);
            if (string.IsNullOrEmpty(browserToken)) return null;
            return SsoSetupBrowsers.TryGetValue(HashValue(browserToken), out var browser)
                && browser.ExpiresUtc > DateTime.UtcNow ? browser : null;
        }

        /// <summary>
        /// Returns the record only when all of these hold: a live cookie match, a same-site
        /// request, the origin that created the record (case-insensitive), and a matching CSRF
        /// token. Any failure throws UnauthorizedAccessException.
        /// </summary>
        private static SsoSetupBrowser RequireSsoSetupBrowser(PermissionSsoSetupContext context, string csrf)
        {
            var browser = FindSsoSetupBrowser(context?.CookieHeader);
            // A null context leaves browser null, so the check throws before context is
            // dereferenced.
            if (browser == null || context.CrossSite
                || !string.Equals(browser.Origin, context.Origin, StringComparison.OrdinalIgnoreCase)
                || !SsoSetupTokensEqual(browser.Csrf, csrf))
                throw new UnauthorizedAccessException("SSO setup expired or belongs to another browser. Reload Permissions and start again.");
            return browser;
        }

        /// <summary>
        /// Compares two tokens in fixed time over their UTF-8 bytes. Null or empty on either side
        /// is always a mismatch, so an unset value can never match another unset value.
        /// </summary>
        internal static bool SsoSetupTokensEqual(string expected, string actual)
        {
            if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(actual)) return false;
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(actual));
        }

        /// <summary>
        /// The expired keys are copied to a list first, because removing entries while enumerating
        /// the dictionary would throw.
        /// </summary>
        private static void PruneSsoSetupBrowsers()
        {
            foreach (string browserHash in SsoSetupBrowsers.Where(p => p.Value.ExpiresUtc <= DateTime.UtcNow).Select(p => p.Key).ToList())
                SsoSetupBrowsers.Remove(browserHash);
        }

        /// <summary>
        /// Copies the start binding onto the pending sign-in record so the callback can check it.
        /// It refuses if the provider generation or fingerprint changed between
        /// StartPermissionSsoSetupAsync and the creation of the authorization request.
        /// </summary>
        private static void ApplySsoSetupBinding(OidcPendingLoginRecord pending, SsoSetupStartBinding setup, OidcProviderState provider)
        {
            if (setup.ProviderGeneration != provider.AuthenticationGeneration
                || setup.ProviderFingerprint != SsoSetupProviderFingerprint(provider))
                throw new InvalidOperationException("The SSO settings changed. Start setup again.");
            pending.SsoAdministratorSetup = true;
            pending.SsoSetupAttemptId = setup.AttemptId;
            pending.SsoSetupVerifyOnly = setup.VerifyOnly;
            pending.SsoSetupBrowserHash = setup.BrowserHash;
            pending.SsoSetupOrigin = setup.Origin;
            pending.SsoSetupInitiatingSessionId = setup.InitiatingSessionId;
            pending.SsoSetupLocalInitiator = setup.LocalInitiator;
            pending.SsoSetupProviderGeneration = setup.ProviderGeneration;
            pending.SsoSetupProviderFingerprint = setup.ProviderFingerprint;
            pending.SsoSetupServerId = setup.ServerId;
            pending.SsoSetupStoreId = setup.StoreId;
            pending.SsoSetupPolicyRevision = setup.PolicyRevision;
        }

        /// <summary>
        /// Runs all callback checks in order: the browser and initiator binding, whether the
        /// initiator is still valid, and whether the provider and permission store are unchanged.
        /// It returns the browser's record so the caller can store the verified identity on it.
        /// </summary>
        private static SsoSetupBrowser RequireSsoSetupCallback(
            OidcPendingLoginRecord pending, AdminSecurityState state, string cookieHeader,
            string currentBaseUrl, bool trustedLocal)
        {
            var browser = FindSsoSetupBrowser(cookieHeader);
            // The initiating session must still exist, be unexpired and not be an OIDC session.
            // For local initiators the id is empty, so this is normally false and is not used.
            bool initiatingSessionValid = state.Sessions.Any(s => s.SessionId == pending.SsoSetupInitiatingSessionId
                && s.ExpiresUtc > DateTime.UtcNow && !string.Equals(s.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase));
            // A missing record passes a null hash and DateTime.MinValue, both of which fail
            // validation.
            ValidateSsoSetupBrowserBinding(pending, browser?.Hash, browser?.ActiveAttemptId, browser?.Origin,
                browser != null ? browser.ExpiresUtc : DateTime.MinValue, currentBaseUrl, trustedLocal, initiatingSessionValid);
            ResolveSsoSetupInitiator(pending, state, trustedLocal && IsNoAuthenticationActive(state));
            ValidateSsoSetupSnapshot(pending, state.OidcProvider, GetPermissionSnapshot());
            return browser;
        }

        /// <summary>
        /// Rebuilds the administrator identity that started setup, for the safety check on the new
        /// policy. A local initiator is accepted only while trusted-local no-auth access is still
        /// active. Otherwise, the initiating non-OIDC session must still be live, and its recovery
        /// flag and CSRF token are carried over.
        /// </summary>
        internal static AdminRequestIdentity ResolveSsoSetupInitiator(
            OidcPendingLoginRecord pending, AdminSecurityState state, bool trustedLocalStillActive)
        {
            if (pending.SsoSetupLocalInitiator)
            {
                if (!trustedLocalStillActive) throw new UnauthorizedAccessException("Local administrator access changed during SSO setup.");
                return new AdminRequestIdentity { IsAuthenticated = true, IsAdministrator = true, AuthenticationMode = "NoAuthentication" };
            }
            var session = state.Sessions.FirstOrDefault(s => s.SessionId == pending.SsoSetupInitiatingSessionId
                && s.ExpiresUtc > DateTime.UtcNow && !string.Equals(s.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase));
            if (session == null) throw new UnauthorizedAccessException("The initiating administrator session expired or was revoked.");
            return new AdminRequestIdentity
            {
                IsAuthenticated = true, IsAdministrator = true, IsSessionAuthentication = true,
                IsRecoverySession = session.IsRecoverySession, AuthenticationMode = session.AuthenticationMode,
                SessionId = session.SessionId, CsrfToken = session.CsrfToken
            };
        }

        /// <summary>
        /// Throws unless all of these hold. The pending record must be an unexpired administrator
        /// setup. The browser record must be live, with the same hash and active attempt id. The
        /// browser's origin and the pending record's origin must both equal the callback origin.
        /// The initiator must still qualify: trusted-local for a local initiator, a valid session
        /// otherwise.
        /// </summary>
        internal static void ValidateSsoSetupBrowserBinding(
            OidcPendingLoginRecord pending, string browserHash, string attemptId, string browserOrigin,
            DateTime browserExpiresUtc, string callbackOrigin, bool trustedLocal, bool initiatingSessionValid)
        {
            if (pending == null || pending.SsoAdministratorSetup != true || pending.ExpiresUtc <= DateTime.UtcNow
                || browserExpiresUtc <= DateTime.UtcNow
                || !SsoSetupTokensEqual(browserHash, pending.SsoSetupBrowserHash)
                || !SsoSetupTokensEqual(attemptId, pending.SsoSetupAttemptId)
                || !string.Equals(browserOrigin, callbackOrigin, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(pending.SsoSetupOrigin, callbackOrigin, StringComparison.OrdinalIgnoreCase)
                || (pending.SsoSetupLocalInitiator ? !trustedLocal : !initiatingSessionValid))
                throw new InvalidOperationException("This SSO setup expired or belongs to another browser, administrator session or server.");
        }

        /// <summary>
        /// Confirms that nothing relevant changed since start. A changed provider or a different
        /// server or store is a hard failure. A changed policy revision throws
        /// PermissionConcurrencyException carrying the current revision, so that case can be told
        /// apart from the others.
        /// </summary>
        internal static void ValidateSsoSetupSnapshot(OidcPendingLoginRecord pending, OidcProviderState provider, PermissionSnapshot snapshot)
        {
            if (pending == null || pending.SsoAdministratorSetup != true || pending.ExpiresUtc <= DateTime.UtcNow)
                throw new InvalidOperationException("The explicit SSO administrator setup request expired.");
            if (pending.SsoSetupProviderGeneration != provider.AuthenticationGeneration
                || pending.SsoSetupProviderFingerprint != SsoSetupProviderFingerprint(provider))
                throw new InvalidOperationException("The SSO provider changed during setup. Start again.");
            if (snapshot.ServerId != pending.SsoSetupServerId || snapshot.StoreId != pending.SsoSetupStoreId)
                throw new InvalidOperationException("The permissions store changed during setup. Start again.");
            if (snapshot.Revision != pending.SsoSetupPolicyRevision)
                throw new PermissionConcurrencyException(snapshot.Revision);
        }

        /// <summary>
        /// Finishes the provider callback for a setup attempt. Unless the attempt is verify-only,
        /// it saves the administrator assignment against the revision read here. In every case it
        /// requires the saved snapshot to grant the verified user administrator rights before it
        /// records the verification.
        /// </summary>
        private static OidcLoginCompletion CompleteSsoAdministratorSetup(
            AdminSecurityState state, OidcPendingLoginRecord pending, OidcAuthenticatedPrincipal principal,
            string remoteAddress, string cookieHeader, string currentBaseUrl, bool trustedLocal)
        {
            var browser = RequireSsoSetupCallback(pending, state, cookieHeader, currentBaseUrl, trustedLocal);
            var before = GetPermissionSnapshot();
            // This repeats the revision check against the snapshot read just now, narrowing the
            // window before the save that expects this revision.
            ValidateSsoSetupSnapshot(pending, state.OidcProvider, before);
            if (!pending.SsoSetupVerifyOnly)
            {
                var after = PrepareSsoAdministratorCallbackPolicy(
                    state, pending, before, principal.User, trustedLocal && IsNoAuthenticationActive(state));
                // The save is blocked on synchronously because this method is not async.
                // ExpectedRevision makes the save apply only to the revision that was validated.
                permissionStore.SaveAsync(before.ServerId, new PermissionSaveRequest
                {
                    ExpectedRevision = before.Revision,
                    Snapshot = after
                }, new PermissionAuditActor("explicit-sso-administrator-setup")).GetAwaiter().GetResult();
            }
            // The snapshot is read again after saving, so the check below covers what the store
            // actually holds. In verify-only mode it checks that the identity is already an
            // administrator.
            var savedSnapshot = GetPermissionSnapshot();
            if (savedSnapshot.StoreId != pending.SsoSetupStoreId || savedSnapshot.ServerId != pending.SsoSetupServerId
                || !HasSsoAdministrator(savedSnapshot, principal.User, principal.Groups))
                throw new InvalidOperationException("The verified SSO identity does not have administrator access. Review its server access and role.");
            // A session is created only when SSO sign-in is enabled. Otherwise VerifiedSessionId
            // stays empty, and IsBoundSsoAdministratorSession can never allow disabling local
            // access.
            AdminLoginSuccess login = state.OidcProvider.Enabled
                ? CreateOidcSession(state, principal.User, principal.Groups, remoteAddress, false)
                : null;
            // Clones are stored on the record, so later changes to the principal objects do not
            // alter the verified identity.
            browser.VerifiedUser = ClonePrincipal(principal.User);
            browser.VerifiedGroups = principal.Groups.Select(ClonePrincipal).ToList();
            // The new session is found by hashing its token. Single throws if no session, or more
            // than one, has that hash.
            browser.VerifiedSessionId = login == null ? string.Empty : state.Sessions.Single(s => s.SessionTokenHash == HashValue(login.SessionToken)).SessionId;
            browser.ProviderGeneration = state.OidcProvider.AuthenticationGeneration;
            browser.ProviderFingerprint = SsoSetupProviderFingerprint(state.OidcProvider);
            browser.ServerId = savedSnapshot.ServerId;
            browser.StoreId = savedSnapshot.StoreId;
            browser.VerifiedUtc = DateTime.UtcNow;
            browser.Error = string.Empty;
            SaveSecurityState(state);
            return new OidcLoginCompletion { IsTest = true, ReturnUrl = "permissions", LoginSuccess = login };
        }

        /// <summary>
        /// Builds the policy to save and checks it will not lock out existing administrators. The
        /// check is made on behalf of the original initiator, not the SSO identity being added.
        /// </summary>
        internal static PermissionSnapshot PrepareSsoAdministratorCallbackPolicy(
            AdminSecurityState state, OidcPendingLoginRecord pending, PermissionSnapshot before,
            ExternalPrincipalRecord verifiedUser, bool trustedLocalStillActive)
        {
            ValidateSsoSetupSnapshot(pending, state.OidcProvider, before);
            var actor = ResolveSsoSetupInitiator(pending, state, trustedLocalStillActive);
            var after = CreateSsoAdministratorPolicy(before, verifiedUser);
            PermissionAdministratorSafety.RequirePreserved(
                before, after, CurrentVerifiedOidcSubjects(state, true), actor, false);
            return after;
        }

        /// <summary>
        /// Returns a copy of the snapshot in which the verified user holds the administrator role
        /// across the whole server. The input snapshot is never modified.
        /// </summary>
        internal static PermissionSnapshot CreateSsoAdministratorPolicy(
            PermissionSnapshot before, ExternalPrincipalRecord verifiedUser)
        {
            if (verifiedUser == null || verifiedUser.PrincipalType != PrincipalTypeUser
                || string.IsNullOrWhiteSpace(verifiedUser.Issuer) || string.IsNullOrWhiteSpace(verifiedUser.PrincipalId))
                throw new ArgumentException("A verified SSO user is required.");
            // A JSON round trip makes a deep copy, so the edits below do not touch before.
            var snapshot = JsonConvert.DeserializeObject<PermissionSnapshot>(JsonConvert.SerializeObject(before));
            var role = snapshot.Roles.SingleOrDefault(r => r.Id == "administrator");
            // If the administrator role is missing, it is added from the role presets for this
            // server.
            if (role == null)
            {
                role = PermissionRolePresets.Create(snapshot.ServerId).Single(r => r.Id == "administrator");
                snapshot.Roles.Add(role);
            }
            // A role that exists but lacks Server.Administer is not changed; setup stops instead.
            if (!role.CapabilityIds.Contains("Server.Administer"))
                throw new InvalidOperationException("The Administrator role no longer grants server administration. Review that role before setup.");
            var principal = PermissionPrincipalFor(verifiedUser);
            AddKnownPrincipal(snapshot, principal, verifiedUser.DisplayName, verifiedUser.Email);
            AddServerAdmission(snapshot, principal);
            // An assignment is added only if none already gives this principal the role on this
            // server's own resource. Running setup twice therefore leaves one assignment.
            if (!snapshot.Assignments.Any(a => a.RoleId == role.Id && SamePrincipal(a.Principal, principal)
                && a.ScopeKind == PermissionScopeKind.SelectedResources
                && a.Resources.Any(r => r.Kind == PermissionResourceKind.Server
                    && r.ServerId == snapshot.ServerId && r.ResourceId == snapshot.ServerId)))
                snapshot.Assignments.Add(new PermissionAssignment
                {
                    Id = Guid.NewGuid().ToString("N"), ServerId = snapshot.ServerId, Principal = principal,
                    RoleId = role.Id,
                    Resources = new List<PermissionResourceRef> { ServerResource(snapshot.ServerId) }
                });
            PermissionPolicyValidator.Validate(snapshot);
            // The check uses an empty group list, so the grant must come from the user assignment
            // alone and not from group membership.
            if (!HasSsoAdministrator(snapshot, verifiedUser, new List<ExternalPrincipalRecord>()))
                throw new InvalidOperationException("The requested user administrator assignment could not be verified.");
            return snapshot;
        }

        /// <summary>
        /// True only when the current request uses a non-recovery OIDC session whose id equals the
        /// one recorded at verification, and whose issuer and subject match the verified user. That
        /// subject must still be an administrator in the given snapshot.
        /// </summary>
        internal static bool IsBoundSsoAdministratorSession(
            AdminRequestIdentity actual, string verifiedSessionId,
            ExternalPrincipalRecord verifiedUser, PermissionSnapshot snapshot)
        {
            return actual?.IsAuthenticated == true && actual.IsSessionAuthentication && !actual.IsRecoverySession
                && actual.AuthenticationMode == "OIDC" && !string.IsNullOrEmpty(verifiedSessionId)
                && actual.SessionId == verifiedSessionId && verifiedUser != null
                && actual.ExternalIssuer == verifiedUser.Issuer && actual.ExternalSubject == verifiedUser.PrincipalId
                && HasSsoAdministrator(snapshot, PermissionSubjectFor(actual));
        }

        private static bool HasSsoAdministrator(
            PermissionSnapshot snapshot, ExternalPrincipalRecord user, List<ExternalPrincipalRecord> groups)
        {
            return HasSsoAdministrator(snapshot, new PermissionSubject
            {
                UserRef = PermissionPrincipalFor(user),
                GroupRefs = groups.Select(PermissionPrincipalFor).ToList()
            });
        }

        /// <summary>
        /// Counts a subject as an SSO administrator only when both Server.Access and
        /// Server.Administer are allowed on this server's resource.
        /// </summary>
        private static bool HasSsoAdministrator(PermissionSnapshot snapshot, PermissionSubject subject)
        {
            var server = ServerResource(snapshot.ServerId);
            return PermissionEvaluator.Evaluate(snapshot, subject, server, "Server.Access").Allowed
                && PermissionEvaluator.Evaluate(snapshot, subject, server, "Server.Administer").Allowed;
        }

        /// <summary>
        /// Hashes the sign-in settings as one JSON array, so changing any of them, including the
        /// protected client secret, gives a different value and invalidates setups in progress. A
        /// null provider hashes an array of nulls.
        /// </summary>
        internal static string SsoSetupProviderFingerprint(OidcProviderState provider)
            => HashValue(JsonConvert.SerializeObject(new object[]
            {
                provider?.Authority,
                provider?.ClientId,
                provider?.ProtectedClientSecret,
                provider?.Scopes,
                provider?.SubjectClaimName,
                provider?.NameClaimName,
                provider?.EmailClaimName,
                provider?.GroupsClaimName,
                provider?.CallbackPath
            }));

        /// <summary>
        /// Treats the provider as configured when validation of a clone succeeds. The stored
        /// provider object itself is not passed in.
        /// </summary>
        private static bool IsSsoSetupProviderConfigured(OidcProviderState provider)
        {
            try
            {
                ValidateOidcProvider(CloneOidcProvider(provider), false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
