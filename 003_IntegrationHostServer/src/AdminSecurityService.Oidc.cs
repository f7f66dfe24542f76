/*
 * Sign-in through the configured OpenID Connect provider (authorization code flow with PKCE).
 * CreateOidcAuthorizationRequestAsync reads the provider's discovery document, keeps a pending
 * record (state, nonce, code verifier, and for SSO setup the start binding) for ten minutes and
 * returns the provider's authorize URL. CompleteOidcLoginAsync takes the provider's callback:
 * it redeems the code at the token endpoint, validates the id token (signature from the provider's
 * keys, issuer, audience, lifetime, nonce) and then finishes an SSO setup, records a test sign-in,
 * or opens an OIDC session.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IntegrationHost.Authorization;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        /// <summary>
        /// Sign-ins started here are finished by CompleteOidcLoginAsync through a pending record
        /// that this table holds under SyncRoot, keyed by its state value compared ordinally.
        /// Provider settings are read and given defaults under SyncRoot, and the clone is used for
        /// the network calls that follow outside the lock. The provider's AuthenticationGeneration
        /// is stamped on the pending record and compared on return, so a sign-in started under
        /// older settings is refused. A start must come before its callback, and each pending
        /// record is removed on its first lookup, whether or not completion then succeeds.
        /// </summary>
        static readonly Dictionary<string, OidcPendingLoginRecord> PendingOidcLogins = new Dictionary<string, OidcPendingLoginRecord>(StringComparer.Ordinal);
        /// <summary>
        /// Holds one configuration manager per authority string, created on first use and never
        /// removed. The key is the exact authority text, so the same authority with and without a
        /// trailing slash gets two entries.
        /// </summary>
        static readonly Dictionary<string, ConfigurationManager<OpenIdConnectConfiguration>> OidcConfigurations = new Dictionary<string, ConfigurationManager<OpenIdConnectConfiguration>>(StringComparer.Ordinal);
        /// <summary>
        /// Shared by discovery retrieval and the token request. Each call gives up after 30
        /// seconds.
        /// </summary>
        static readonly HttpClient OidcHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        /// <summary>
        /// Every callback path must start with this prefix. ValidateOidcProvider checks it ignoring
        /// case.
        /// </summary>
        const string OidcCallbackPrefix = "AdminAccess/Oidc/";

        /// <summary>Fills the settings a provider saved before they existed with their defaults.</summary>
        static void EnsureProviderDefaults(AdminSecurityState state)
        {
            // Creates an empty provider when none is stored, so later code reads
            // state.OidcProvider without a null check. Both this and the defaults change the
            // loaded state in place and are kept only if the caller saves.
            OidcProviderState provider = state.OidcProvider ??= new OidcProviderState();
            if (string.IsNullOrWhiteSpace(provider.Scopes)) provider.Scopes = "openid profile email";
            if (string.IsNullOrWhiteSpace(provider.SubjectClaimName)) provider.SubjectClaimName = "sub";
            if (string.IsNullOrWhiteSpace(provider.NameClaimName)) provider.NameClaimName = "name";
            if (string.IsNullOrWhiteSpace(provider.EmailClaimName)) provider.EmailClaimName = "email";
            if (string.IsNullOrWhiteSpace(provider.GroupsClaimName)) provider.GroupsClaimName = "groups";
            if (string.IsNullOrWhiteSpace(provider.CallbackPath)) provider.CallbackPath = OidcCallbackPrefix + "Callback";
        }

        static OidcProviderState CloneOidcProvider(OidcProviderState provider) => ClonePermissionValue(provider);

        /// <summary>
        /// Both the Enabled flag and the SSO setup check must pass. A null provider gives false.
        /// </summary>
        static bool IsOidcConfigured(AdminSecurityState state) => state.OidcProvider?.Enabled == true && IsSsoSetupProviderConfigured(state.OidcProvider);

        /// <summary>
        /// The authority must be an absolute https URL (http only on a loopback host) without query,
        /// the client id set, the scopes must include openid and the callback must lie under
        /// AdminAccess/Oidc/. Signing in an administrator needs a confidential client (a client
        /// secret); a verify-only sign-in may use a public client with PKCE alone.
        /// </summary>
        static void ValidateOidcProvider(OidcProviderState provider, bool verifyOnly)
        {
            // An unparsable or null Authority fails TryCreate. Any authority carrying a query or
            // fragment is rejected, as is plain http on a non-loopback host.
            if (provider == null || !Uri.TryCreate(provider.Authority, UriKind.Absolute, out Uri authority) || authority.Query.Length != 0 || authority.Fragment.Length != 0
                || !(authority.Scheme == Uri.UriSchemeHttps || (authority.Scheme == Uri.UriSchemeHttp && authority.IsLoopback)))
                throw new ArgumentException("Enter the provider's https authority URL.");
            if (string.IsNullOrWhiteSpace(provider.ClientId))
                throw new ArgumentException("Enter the client id registered with the provider.");
            // Scopes are split on single spaces and compared exactly. OpenID in another case, or a
            // list separated by tabs, does not count as containing openid.
            if (!(provider.Scopes ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("openid", StringComparer.Ordinal))
                throw new ArgumentException("The scopes must include openid.");
            string callback = provider.CallbackPath ?? string.Empty;
            // The bare prefix is refused by the length check. A query, fragment, backslash, colon
            // or .. is also refused, so the path stays relative under the prefix. A path with a
            // leading slash fails the prefix test.
            if (!callback.StartsWith(OidcCallbackPrefix, StringComparison.OrdinalIgnoreCase) || callback.Length == OidcCallbackPrefix.Length || callback.IndexOfAny(new[] { '?', '#', '\\', ':' }) >= 0 || callback.Contains(".."))
                throw new ArgumentException("The callback path must lie under " + OidcCallbackPrefix + ".");
            // verifyOnly is true only for a plain test sign-in or a verify-only SSO setup, as
            // computed in CreateOidcAuthorizationRequestAsync.
            if (!verifyOnly && string.IsNullOrEmpty(provider.ProtectedClientSecret))
                throw new ArgumentException("Enter the client secret before setting up an SSO administrator.");
        }

        static Task<OpenIdConnectConfiguration> GetOidcConfigurationAsync(string authority)
        {
            ConfigurationManager<OpenIdConnectConfiguration> manager;
            // The lock covers only lookup and creation of the manager. Fetching the document
            // happens after the lock is released.
            lock (OidcConfigurations)
            {
                if (!OidcConfigurations.TryGetValue(authority, out manager))
                {
                    var uri = new Uri(authority);
                    // Discovery is read from the authority, with any trailing slash removed, plus
                    // /.well-known/openid-configuration. Https is required except for loopback
                    // authorities, matching the rule in ValidateOidcProvider.
                    manager = new ConfigurationManager<OpenIdConnectConfiguration>(authority.TrimEnd('/') + "/.well-known/openid-configuration",
                        new OpenIdConnectConfigurationRetriever(), new HttpDocumentRetriever(OidcHttp) { RequireHttps = !uri.IsLoopback });
                    OidcConfigurations[authority] = manager;
                }
            }
            return manager.GetConfigurationAsync(CancellationToken.None);
        }

        /// <summary>
        /// Starts a sign-in at the provider. returnUrl is the page to go back to; a test sign-in
        /// records the identity without opening a session unless it is an SSO setup.
        /// </summary>
        static async Task<OidcAuthorizationRequest> CreateOidcAuthorizationRequestAsync(string returnUrl, bool isTest, string baseUrl, bool rememberMe, SsoSetupStartBinding ssoSetup, bool forceReauthentication)
        {
            OidcProviderState provider;
            lock (SyncRoot)
            {
                // Only reading and defaulting happen under SyncRoot. Validation and discovery
                // below run outside the lock on the clone.
                AdminSecurityState state = LoadSsoSetupState();
                EnsureProviderDefaults(state);
                provider = CloneOidcProvider(state.OidcProvider);
            }
            // The client secret is waived only for a test that is plain (no SSO setup) or a
            // verify-only SSO setup. A real sign-in or a full administrator setup requires it.
            ValidateOidcProvider(provider, isTest && (ssoSetup == null || ssoSetup.VerifyOnly));
            // Discovery is awaited before any pending record is stored, so a provider that cannot
            // be reached leaves nothing in the table.
            OpenIdConnectConfiguration configuration = await GetOidcConfigurationAsync(provider.Authority).ConfigureAwait(false);
            var pending = new OidcPendingLoginRecord
            {
                State = GenerateUrlToken(32), Nonce = GenerateUrlToken(32), CodeVerifier = GenerateUrlToken(32),
                RedirectUri = baseUrl.TrimEnd('/') + "/" + provider.CallbackPath.TrimStart('/'),
                ReturnUrl = returnUrl ?? string.Empty, IsTest = isTest, RememberMe = rememberMe,
                ProviderGeneration = provider.AuthenticationGeneration, ExpiresUtc = DateTime.UtcNow.AddMinutes(10)
            };
            if (ssoSetup != null)
                ApplySsoSetupBinding(pending, ssoSetup, provider);
            lock (SyncRoot)
            {
                // Expired records are swept on every new start. If 256 live records still remain,
                // the one expiring soonest is evicted, which keeps this table at 256 entries or
                // fewer after each insert here.
                foreach (string expired in PendingOidcLogins.Where(item => item.Value.ExpiresUtc <= DateTime.UtcNow).Select(item => item.Key).ToList())
                    PendingOidcLogins.Remove(expired);
                if (PendingOidcLogins.Count >= 256)
                    PendingOidcLogins.Remove(PendingOidcLogins.OrderBy(item => item.Value.ExpiresUtc).First().Key);
                // Keyed by state, so the state parameter the provider sends back finds the record.
                // An existing record with the same state would be replaced.
                PendingOidcLogins[pending.State] = pending;
            }
            // This is PKCE with S256: code_challenge is the base64url SHA-256 of the ASCII
            // verifier. Only the verifier itself is sent later, by RedeemOidcCodeAsync, to the
            // token endpoint.
            var query = new Dictionary<string, string>
            {
                ["response_type"] = "code", ["client_id"] = provider.ClientId, ["redirect_uri"] = pending.RedirectUri,
                ["scope"] = provider.Scopes, ["state"] = pending.State, ["nonce"] = pending.Nonce,
                ["code_challenge"] = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(pending.CodeVerifier))), ["code_challenge_method"] = "S256"
            };
            // prompt=login and max_age=0 ask the provider to authenticate the user again instead
            // of reusing an existing provider session.
            if (forceReauthentication)
            {
                query["prompt"] = "login";
                query["max_age"] = "0";
            }
            // AddQueryString URL-encodes each value and appends it to the discovered authorization
            // endpoint, keeping any query that endpoint already has.
            return new OidcAuthorizationRequest { RedirectUrl = QueryHelpers.AddQueryString(configuration.AuthorizationEndpoint, query) };
        }

        /// <summary>
        /// Handles the provider's redirect back to this server. The pending record is used once.
        /// A failed SSO setup leaves its message on the browser's setup record for the status page.
        /// </summary>
        internal static async Task<OidcLoginCompletion> CompleteOidcLoginAsync(string stateValue, string code, string error, string cookieHeader, string currentBaseUrl, string remoteAddress, bool trustedLocal)
        {
            OidcPendingLoginRecord pending;
            OidcProviderState provider;
            lock (SyncRoot)
            {
                // Remove fetches and deletes the record in one step under the lock, so a replayed
                // or concurrent callback with the same state finds nothing. An expired record is
                // consumed as well before it is refused.
                if (string.IsNullOrEmpty(stateValue) || !PendingOidcLogins.Remove(stateValue, out pending) || pending.ExpiresUtc <= DateTime.UtcNow)
                    throw new InvalidOperationException("This sign-in expired or was already used. Start again.");
                AdminSecurityState state = LoadSsoSetupState();
                EnsureProviderDefaults(state);
                provider = CloneOidcProvider(state.OidcProvider);
            }
            try
            {
                // This check runs after the record is consumed, so a provider error also ends this
                // attempt for good.
                if (!string.IsNullOrEmpty(error) || string.IsNullOrEmpty(code))
                    throw new InvalidOperationException("The identity provider refused the sign-in: " + (string.IsNullOrEmpty(error) ? "no code was returned." : error));
                // Any change to AuthenticationGeneration between the start and the callback voids
                // the attempt.
                if (provider.AuthenticationGeneration != pending.ProviderGeneration)
                    throw new InvalidOperationException("The SSO settings changed during sign-in. Start again.");
                // The token exchange runs outside SyncRoot. State is loaded again afterwards
                // instead of reusing the earlier copy, since it may have changed during the
                // network call.
                OidcAuthenticatedPrincipal principal = await RedeemOidcCodeAsync(provider, pending, code).ConfigureAwait(false);
                lock (SyncRoot)
                {
                    AdminSecurityState state = LoadSsoSetupState();
                    EnsureProviderDefaults(state);
                    // An SSO setup returns whatever CompleteSsoAdministratorSetup produces. The
                    // test-result, admission and session steps below do not run for it.
                    if (pending.SsoAdministratorSetup)
                    {
                        RecordVerifiedOidcIdentity(state, principal.User, principal.Groups);
                        return CompleteSsoAdministratorSetup(state, pending, principal, remoteAddress, cookieHeader, currentBaseUrl, trustedLocal);
                    }
                    // Every successful callback that is not a setup, whether a test or a real
                    // sign-in, records the identity and overwrites LastOidcTestResult.
                    RecordVerifiedOidcIdentity(state, principal.User, principal.Groups);
                    state.LastOidcTestResult = new OidcTestResultRecord
                    {
                        Succeeded = true, Message = "Signed in as " + principal.User.DisplayName + ".", ProviderAuthority = provider.Authority,
                        ClientId = provider.ClientId, TestedUtc = DateTime.UtcNow, User = principal.User, Groups = principal.Groups
                    };
                    AdminLoginSuccess login = null;
                    if (!pending.IsTest)
                    {
                        // Enabled is read from the state loaded after the token exchange. A test
                        // sign-in does not need the flag to be on.
                        if (!state.OidcProvider.Enabled)
                            throw new UnauthorizedAccessException("SSO sign-in is switched off.");
                        var identity = new AdminRequestIdentity { IsAuthenticated = true, AuthenticationMode = "OIDC", ExternalIssuer = principal.User.Issuer, ExternalSubject = principal.User.PrincipalId, Groups = principal.Groups };
                        // Admission is decided from the issuer, subject and groups. On refusal the
                        // exception is thrown before SaveSecurityState runs.
                        if (!HasPermissionAdmission(identity))
                            throw new UnauthorizedAccessException("This SSO account has no access to this server.");
                        login = CreateOidcSession(state, principal.User, principal.Groups, remoteAddress, pending.RememberMe);
                    }
                    // Saved once, covering the recorded identity, the test result and any new
                    // session.
                    SaveSecurityState(state);
                    return new OidcLoginCompletion { IsTest = pending.IsTest, ReturnUrl = pending.ReturnUrl, LoginSuccess = login };
                }
            }
            catch (Exception exception) when (pending.SsoAdministratorSetup)
            {
                // Only SSO setup failures reach this handler. The message is stored on the browser
                // record found by its hash, concurrency conflicts get a fixed wording, and the
                // original exception is rethrown.
                lock (SyncRoot)
                    if (SsoSetupBrowsers.TryGetValue(pending.SsoSetupBrowserHash, out SsoSetupBrowser browser))
                        browser.Error = exception is PermissionConcurrencyException ? "The permissions changed during SSO setup. Start again." : exception.Message;
                throw;
            }
        }

        /// <summary>
        /// Exchanges the code for tokens and returns the user and groups read from a validated id
        /// token. Every failure is reported by throwing.
        /// </summary>
        static async Task<OidcAuthenticatedPrincipal> RedeemOidcCodeAsync(OidcProviderState provider, OidcPendingLoginRecord pending, string code)
        {
            OpenIdConnectConfiguration configuration = await GetOidcConfigurationAsync(provider.Authority).ConfigureAwait(false);
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = pending.RedirectUri,
                ["client_id"] = provider.ClientId, ["code_verifier"] = pending.CodeVerifier
            };
            // A client secret is sent only when one is stored. Otherwise the code verifier alone
            // authenticates the request.
            if (!string.IsNullOrEmpty(provider.ProtectedClientSecret))
                form["client_secret"] = AdminSecretProtector.Unprotect(provider.ProtectedClientSecret, OidcSecretKeyPath);
            using HttpResponseMessage response = await OidcHttp.PostAsync(configuration.TokenEndpoint, new FormUrlEncodedContent(form)).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Only status 200 counts as success. The response body is read first but is left out
            // of the error message.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new InvalidOperationException("The identity provider did not accept the sign-in code (" + (int)response.StatusCode + ").");
            string idToken;
            // A response without id_token gives null, which reaches the validator below as an
            // empty string.
            using (JsonDocument json = JsonDocument.Parse(body))
                idToken = json.RootElement.TryGetProperty("id_token", out JsonElement value) ? value.GetString() : null;
            // The issuer and signing keys come from discovery, and the audience must equal the
            // client id. With two minutes of ClockSkew, a token that expired 90 seconds ago still
            // passes, while one that expired three minutes ago does not.
            TokenValidationResult result = await new JsonWebTokenHandler().ValidateTokenAsync(idToken ?? string.Empty, new TokenValidationParameters
            {
                ValidIssuer = configuration.Issuer, ValidAudience = provider.ClientId, IssuerSigningKeys = configuration.SigningKeys,
                ValidateLifetime = true, RequireSignedTokens = true, RequireExpirationTime = true, ClockSkew = TimeSpan.FromMinutes(2)
            }).ConfigureAwait(false);
            if (!result.IsValid)
                throw new InvalidOperationException("The identity provider's token is not valid: " + result.Exception?.Message);
            var token = (JsonWebToken)result.SecurityToken;
            // Returns the first claim of the given type, or an empty string when absent.
            // Multi-valued claims other than groups therefore keep only their first value.
            string Claim(string type) => token.Claims.FirstOrDefault(claim => claim.Type == type)?.Value ?? string.Empty;
            // The nonce ties the token to this pending record. A token issued for another sign-in
            // carries a different nonce and is refused.
            if (!SsoSetupTokensEqual(pending.Nonce, Claim("nonce")))
                throw new InvalidOperationException("The identity provider's token does not answer this sign-in.");
            string subject = Claim(provider.SubjectClaimName);
            if (string.IsNullOrWhiteSpace(subject))
                throw new InvalidOperationException("The identity provider's token has no " + provider.SubjectClaimName + " claim.");
            // Groups are every non-blank value of the groups claim, de-duplicated ordinally, each
            // stored under the token's issuer with its value as both id and display name. For
            // example, values "a", "a" and " " yield one group "a", and a missing claim yields an
            // empty list.
            return new OidcAuthenticatedPrincipal
            {
                User = new ExternalPrincipalRecord { PrincipalType = PrincipalTypeUser, Issuer = token.Issuer, PrincipalId = subject, DisplayName = Claim(provider.NameClaimName), Email = Claim(provider.EmailClaimName) },
                Groups = token.Claims.Where(claim => claim.Type == provider.GroupsClaimName && !string.IsNullOrWhiteSpace(claim.Value)).Select(claim => claim.Value).Distinct(StringComparer.Ordinal)
                    .Select(group => new ExternalPrincipalRecord { PrincipalType = PrincipalTypeGroup, Issuer = token.Issuer, PrincipalId = group, DisplayName = group }).ToList()
            };
        }
    }
}
