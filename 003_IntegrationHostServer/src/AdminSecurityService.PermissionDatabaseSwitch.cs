/*
 * Guards administrator access and switches the permissions database in two checked steps. Verified
 * SSO identities, the last successful OIDC test and live OIDC sessions become subjects whose
 * access must survive a switch. Cookie sessions are resolved from hashed tokens. Preview stores
 * one pending record with a token valid for ten minutes. Apply rechecks that record against the
 * live session, source and destination under SyncRoot, opens the new store, persists configuration
 * and setting with rollback, then activates it and disposes the old one. When
 * SystemDatabaseFixture.Value is set, every configuration, store, clock, setting and save comes
 * from it instead of the static fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using IntegrationHost.Authorization;
using IntegrationHost.Certificates;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Types;
using DravaZo;
using DravaZo.MessageLog;
using DravaZo.Functions.Settings.Senders;
using Newtonsoft.Json;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        /// <summary>
        /// Keeps at most one record per issuer and principal id for the current provider
        /// fingerprint. Records under any other fingerprint are purged on every call, so a provider
        /// settings change empties the list on the next verification. Groups are stored alongside
        /// the user so later permission checks can match by group.
        /// </summary>
        private static void RecordVerifiedOidcIdentity(AdminSecurityState state, ExternalPrincipalRecord user, List<ExternalPrincipalRecord> groups)
        {
            state.VerifiedOidcIdentities ??= new List<OidcVerifiedIdentityRecord>();
            string fingerprint = SsoSetupProviderFingerprint(state.OidcProvider);
            // && binds tighter than ||, so this removes records from other providers, or any
            // earlier record for the same user.
            state.VerifiedOidcIdentities.RemoveAll(item => item.ProviderFingerprint != fingerprint
                || item.User?.Issuer == user.Issuer && item.User?.PrincipalId == user.PrincipalId);
            state.VerifiedOidcIdentities.Add(new OidcVerifiedIdentityRecord
            {
                ProviderFingerprint = fingerprint,
                VerifiedUtc = DateTime.UtcNow,
                User = ClonePrincipal(user),
                Groups = groups.Select(ClonePrincipal).ToList()
            });
            // Caps the list at the 256 newest by VerifiedUtc; after a 257th add, the oldest entry
            // is dropped.
            if (state.VerifiedOidcIdentities.Count > 256)
            {
                state.VerifiedOidcIdentities = state.VerifiedOidcIdentities
                    .OrderByDescending(item => item.VerifiedUtc)
                    .Take(256)
                    .ToList();
            }
        }

        /// <summary>
        /// Yields subjects from three sources in order: stored verified identities for the current
        /// fingerprint, the last successful OIDC test when its authority and client id still match,
        /// and unexpired OIDC sessions created within the last hour. freshOnly applies the one-hour
        /// limit to the first two; sessions always have it. The method is a lazy iterator, so state
        /// is read when it is enumerated, and the same user can appear more than once.
        /// </summary>
        private static IEnumerable<PermissionSubject> CurrentVerifiedOidcSubjects(AdminSecurityState state, bool freshOnly = false)
        {
            string fingerprint = SsoSetupProviderFingerprint(state.OidcProvider);
            foreach (OidcVerifiedIdentityRecord record in state.VerifiedOidcIdentities ?? new List<OidcVerifiedIdentityRecord>())
            {
                if (record.ProviderFingerprint != fingerprint || record.User == null) continue;
                // Strictly newer than one hour: a record verified at 10:00 is already dropped at
                // exactly 11:00, because 11:00 > 11:00 is false.
                if (freshOnly && !(record.VerifiedUtc.AddHours(1) > DateTime.UtcNow)) continue;
                yield return new PermissionSubject
                {
                    UserRef = PermissionPrincipalFor(record.User),
                    GroupRefs = (record.Groups ?? new List<ExternalPrincipalRecord>()).Select(PermissionPrincipalFor).ToList()
                };
            }
            // The test result is matched on Authority and ClientId directly rather than through
            // the provider fingerprint.
            OidcTestResultRecord test = state.LastOidcTestResult;
            if (test?.Succeeded == true && test.User != null
                && test.TestedUtc.HasValue
                && test.ProviderAuthority == state.OidcProvider.Authority
                && test.ClientId == state.OidcProvider.ClientId
                && (!freshOnly || test.TestedUtc.Value.AddHours(1) > DateTime.UtcNow))
            {
                yield return new PermissionSubject
                {
                    UserRef = PermissionPrincipalFor(test.User),
                    GroupRefs = (test.Groups ?? new List<ExternalPrincipalRecord>()).Select(PermissionPrincipalFor).ToList()
                };
            }
            // Session subjects are built from the stored issuer and subject, not from a verified
            // record, so a signed-in OIDC admin counts for up to an hour.
            foreach (AdminSessionRecord session in state.Sessions.Where(s => s.AuthenticationMode == "OIDC"
                && s.ExpiresUtc > DateTime.UtcNow
                && s.CreatedUtc.AddHours(1) > DateTime.UtcNow))
            {
                yield return new PermissionSubject
                {
                    UserRef = new PermissionPrincipalRef
                    {
                        Type = PermissionPrincipalType.User,
                        Issuer = session.ExternalIssuer,
                        SubjectId = session.ExternalSubject
                    },
                    GroupRefs = (session.ExternalGroups ?? new List<ExternalPrincipalRecord>()).Select(PermissionPrincipalFor).ToList()
                };
            }
        }

        /// <summary>
        /// Returns null when there is no cookie, no unexpired session with that token hash, or an
        /// OIDC session older than one hour even if ExpiresUtc is later. Every non-OIDC mode is
        /// marked administrator here; OIDC users get no administrator flag from the session and
        /// must gain it through permissions.
        /// </summary>
        private static AdminRequestIdentity ReadActualSessionIdentity(AdminSecurityState state, string cookieHeader)
        {
            string token = AdminCookieHelper.GetCookieValue(cookieHeader, SessionCookieName);
            if (string.IsNullOrEmpty(token)) return null;
            // Sessions are looked up by the hash of the token, so the raw cookie value never needs
            // to be stored.
            string hash = HashValue(token);
            AdminSessionRecord session = state.Sessions.FirstOrDefault(s => s.SessionTokenHash == hash && s.ExpiresUtc > DateTime.UtcNow);
            if (session == null
                || session.AuthenticationMode == "OIDC" && session.CreatedUtc.AddHours(1) <= DateTime.UtcNow)
            {
                return null;
            }
            return new AdminRequestIdentity
            {
                IsAuthenticated = true,
                IsSessionAuthentication = true,
                IsRecoverySession = session.IsRecoverySession,
                IsAdministrator = session.AuthenticationMode != "OIDC",
                AuthenticationMode = session.AuthenticationMode,
                SessionId = session.SessionId,
                CsrfToken = session.CsrfToken,
                ExternalIssuer = session.ExternalIssuer,
                ExternalSubject = session.ExternalSubject,
                Groups = session.ExternalGroups ?? new List<ExternalPrincipalRecord>()
            };
        }

        /// <summary>
        /// Collects subjects whose administrator access must be kept. When neither override is set,
        /// the state is loaded and the fresh verified OIDC subjects are included; an actor signed
        /// in through OIDC is always added. Enumeration is lazy, so LoadSecurityState runs only
        /// when the caller iterates.
        /// </summary>
        private static IEnumerable<PermissionSubject> AdministratorSafetySubjects(AdminRequestIdentity actor)
        {
            if (PermissionFixture.Value == null && SystemDatabaseFixture.Value == null)
            {
                foreach (PermissionSubject subject in CurrentVerifiedOidcSubjects(LoadSecurityState(), true))
                {
                    yield return subject;
                }
            }
            if (actor?.IsAuthenticated == true && actor.AuthenticationMode == "OIDC")
            {
                yield return PermissionSubjectFor(actor);
            }
        }

        /// <summary>
        /// Takes SyncRoot and loads state so the session lookup and CSRF check run on one
        /// consistent snapshot.
        /// </summary>
        internal static AdminRequestIdentity ResolveExplicitPermissionRecoveryAdministrator(string cookieHeader, string csrfHeader)
        {
            lock (SyncRoot)
            {
                return ResolveExplicitPermissionRecoveryAdministrator(LoadSecurityState(), cookieHeader, csrfHeader);
            }
        }

        // Intent comes from the live session, never from a reviewed preview or request body.
        internal static AdminRequestIdentity ResolveExplicitPermissionRecoveryAdministrator(AdminSecurityState state, string cookieHeader, string csrfHeader)
        {
            // The identity is read again from the cookie, so a caller cannot supply recovery
            // intent through a request body. The CSRF header must match that session's token.
            AdminRequestIdentity actor = ReadActualSessionIdentity(state, cookieHeader);
            if (!IsExplicitPermissionRecoveryAdministrator(actor)
                || !SsoSetupTokensEqual(actor.CsrfToken, csrfHeader))
            {
                throw new UnauthorizedAccessException(
                    "Sign in with an active recovery session and its CSRF token before intentionally resetting administrator access.");
            }
            return actor;
        }

        /// <summary>
        /// All conditions must hold: for example a local password session flagged as recovery with
        /// a session id passes, while an OIDC or NoAuthentication session fails even when flagged
        /// as recovery.
        /// </summary>
        internal static bool IsExplicitPermissionRecoveryAdministrator(AdminRequestIdentity identity)
        {
            return identity?.IsAuthenticated == true
                && identity.IsAdministrator
                && identity.IsSessionAuthentication
                && identity.IsRecoverySession
                && !string.IsNullOrEmpty(identity.SessionId)
                && !string.Equals(identity.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(identity.AuthenticationMode, "NoAuthentication", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The reset flag at apply must equal the one at preview, and a requested reset must come
        /// from the same recovery session. Example: preview with reset from session A, apply with
        /// reset from session B throws; preview without reset and apply with reset also throws.
        /// </summary>
        internal static void ValidatePermissionRecoveryReview(bool reviewedReset, string reviewedSessionId, bool requestedReset, AdminRequestIdentity actor)
        {
            if (reviewedReset != requestedReset
                || (requestedReset && (!IsExplicitPermissionRecoveryAdministrator(actor)
                    || !string.Equals(reviewedSessionId, actor.SessionId, StringComparison.Ordinal))))
            {
                throw new UnauthorizedAccessException("The intentional recovery choice or recovery session changed. Review the destination again.");
            }
        }

        /// <summary>
        /// Requires OIDC to be configured, the cookie session to be OIDC, and that subject to be an
        /// SSO administrator in the current permission snapshot; otherwise the last local sign-in
        /// method cannot be turned off.
        /// </summary>
        private static void RequireSsoAdminBeforeLocalAccessRemoval(AdminSecurityState state, string cookieHeader)
        {
            AdminRequestIdentity actor = ReadActualSessionIdentity(state, cookieHeader);
            if (!IsOidcConfigured(state) || actor == null
                || actor.AuthenticationMode != "OIDC"
                || !HasSsoAdministrator(GetPermissionSnapshot(), PermissionSubjectFor(actor)))
            {
                throw new AdminAuthenticationPolicyException(
                    "Sign in through SSO as an administrator before turning off the last local sign-in method.");
            }
        }

        /// <summary>
        /// These three accessors prefer SystemDatabaseFixture.Value, so every read below uses one
        /// consistent source.
        /// </summary>
        private static PermissionHostConfiguration SystemDatabaseConfiguration
            => SystemDatabaseFixture.Value?.Configuration ?? permissionConfiguration;
        private static IPermissionStore SystemDatabaseStore
            => SystemDatabaseFixture.Value?.Store ?? permissionStore;
        private static DateTime SystemDatabaseNow
            => SystemDatabaseFixture.Value?.UtcNow() ?? DateTime.UtcNow;

        /// <summary>
        /// Checks role storage and recovery authority, then under SyncRoot reads the current
        /// snapshot, which is null only for the repairable case handled in
        /// ReadPermissionSnapshotForSystemDatabaseChange. It resolves and inspects the destination,
        /// requires the actor to keep access there, and stores a single pending record. A later
        /// preview by any actor replaces that record, so only the newest token can be applied.
        /// </summary>
        internal static PermissionSystemDatabasePreview PreviewPermissionSystemDatabase(
            PermissionSystemDatabasePreviewRequest request,
            AdminRequestIdentity actor)
        {
            RequireRoleStorageAvailable();
            if (request == null) throw new ArgumentException("Select a system database connection.");
            if (request.ConfirmRecoveryAdministratorReset && !IsExplicitPermissionRecoveryAdministrator(actor))
            {
                throw new UnauthorizedAccessException("An authenticated recovery session is required for an intentional administrator reset.");
            }
            lock (SyncRoot)
            {
                PermissionSnapshot source = ReadPermissionSnapshotForSystemDatabaseChange(actor);
                RequireSystemDatabaseAdministrator(actor, source);
                string raw = (request.ConnectionString ?? string.Empty).Trim();
                string resolved = ResolvePermissionSystemDatabaseConnection(raw);
                PermissionDatabaseTarget target = InspectPermissionSystemDatabase(resolved, SystemDatabaseConfiguration.ServerId);
                RequireSystemDatabaseDestinationAccess(actor, source, target.Snapshot);
                // The store counts as changed when the destination StoreId differs ordinally from
                // the configured one.
                bool changesStore = !string.Equals(target.StoreId, SystemDatabaseConfiguration.StoreId, StringComparison.Ordinal);
                bool destinationConfigured = target.Snapshot != null
                    && PermissionPolicyChanges.HasConfiguredAccess(target.Snapshot);
                // Examples: source unreadable gives true; same store gives false; changed store
                // with access configured on either side gives true; changed store with neither
                // side configured gives false.
                bool requiresConfirmation = source == null
                    || changesStore && (PermissionPolicyChanges.HasConfiguredAccess(source) || destinationConfigured);
                // Format "N" yields 32 hex digits with no hyphens.
                string token = Guid.NewGuid().ToString("N");
                pendingSystemDatabase = new PermissionPendingSystemDatabase
                {
                    Token = token,
                    ActorId = PermissionActor(actor).ActorId,
                    ExpiresUtc = SystemDatabaseNow.AddMinutes(10),
                    RecoveryAdministratorReset = request.ConfirmRecoveryAdministratorReset,
                    RecoverySessionId = request.ConfirmRecoveryAdministratorReset ? actor.SessionId : string.Empty,
                    LocalPasswordSessionId = source == null && IsLocalPasswordRecoveryAdministrator(actor)
                        ? actor.SessionId : string.Empty,
                    Source = ClonePermissionValue(source),
                    SourceConnection = CurrentSystemDatabaseConnection(),
                    SourceConfigurationDigest = HashValue(JsonConvert.SerializeObject(SystemDatabaseConfiguration)),
                    RawConnection = raw,
                    ResolvedConnection = resolved,
                    Target = target
                };
                return new PermissionSystemDatabasePreview
                {
                    ConfirmationToken = token,
                    ChangesStore = changesStore,
                    RequiresConfirmation = requiresConfirmation,
                    DestinationIsConfigured = destinationConfigured,
                    Message = source == null
                        ? "The current permissions database is unavailable. This recovery change activates the saved destination permissions: SQL-only users may lose access and users allowed there may regain access. Neither store is erased or copied. This server will not switch back automatically."
                        : requiresConfirmation
                        ? "Changing the system database also changes the permissions used by this server. The destination's users and roles will take effect; you may need to recreate assignments there. Current permissions are kept in their existing store and are not copied or overwritten."
                        : string.Empty
                };
            }
        }

        /// <summary>
        /// Apply must follow Preview. The setting is validated first, then under SyncRoot the
        /// source, the pending record, the recovery choice and the destination are all checked
        /// again. The new store is then opened and published. Any failed check before the pending
        /// record is cleared leaves that record in place, so the same review can be retried.
        /// </summary>
        internal static void ApplyPermissionSystemDatabase(PermissionSystemDatabaseApplyRequest request, AdminRequestIdentity actor)
        {
            if (request?.Setting == null)
                throw new ArgumentException("System database settings are required.");
            // Validate the setting before anything touches the destination.
            LogSettingValues.Validate(request.Setting, Guid.Empty);
            lock (SyncRoot)
            {
                PermissionSnapshot source = ReadPermissionSnapshotForSystemDatabaseChange(actor);
                RequireSystemDatabaseAdministrator(actor, source);
                PermissionPendingSystemDatabase pending = pendingSystemDatabase;
                string raw = (request.Setting.ConnectionString ?? string.Empty).Trim();
                string resolved = ResolvePermissionSystemDatabaseConnection(raw);
                // Every reviewed value must still match: token, actor, raw and resolved
                // connection, configuration digest and current connection. Expiry uses <=, so a
                // review ending at 10:10:00 is rejected at exactly 10:10:00.
                if (pending == null
                    || pending.ExpiresUtc <= SystemDatabaseNow
                    || !string.Equals(pending.Token, request.ConfirmationToken, StringComparison.Ordinal)
                    || !string.Equals(pending.ActorId, PermissionActor(actor).ActorId, StringComparison.Ordinal)
                    || !string.Equals(pending.RawConnection, raw, StringComparison.Ordinal)
                    || !string.Equals(pending.ResolvedConnection, resolved, StringComparison.Ordinal)
                    || !string.Equals(pending.SourceConfigurationDigest, HashValue(JsonConvert.SerializeObject(SystemDatabaseConfiguration)), StringComparison.Ordinal)
                    || !string.Equals(pending.SourceConnection, CurrentSystemDatabaseConnection(), StringComparison.Ordinal))
                {
                    throw new ArgumentException("The system database selection changed or its review expired. Review it again before saving.");
                }
                RequireUnchangedSystemDatabaseSource(pending.Source, source);
                ValidatePermissionRecoveryReview(pending.RecoveryAdministratorReset, pending.RecoverySessionId, request.ConfirmRecoveryAdministratorReset, actor);
                string serverId = SystemDatabaseConfiguration.ServerId;
                PermissionDatabaseTarget target = InspectPermissionSystemDatabase(resolved, serverId);
                RequireUnchangedSystemDatabaseDestination(pending.Target.StoreId, pending.Target.Snapshot, target.StoreId, target.Snapshot);
                RequireSystemDatabaseDestinationAccess(actor, source, target.Snapshot);
                // Only an unreadable source without an intentional reset takes the pinned local
                // recovery path below.
                bool emptySourceRecovery = source == null && !request.ConfirmRecoveryAdministratorReset;
                if (emptySourceRecovery)
                {
                    RequireReviewedPinnedLocalRecovery(pending, target, actor);
                }
                // Cleared before the store is opened, so the token is single-use even if opening,
                // checks or saving fail later.
                pendingSystemDatabase = null;
                // The previous configuration, store and setting are captured for rollback and
                // later disposal.
                PermissionHostConfiguration previousConfiguration = ClonePermissionValue(SystemDatabaseConfiguration);
                IPermissionStore previousStore = SystemDatabaseStore;
                LogSetting previousSetting = CurrentSystemDatabaseSetting();
                IPermissionStore replacement = null;
                bool published = false;
                try
                {
#pragma warning disable CA2000
                    // The replacement is owned here until published; the outer finally disposes it
                    // on every path that does not activate it.
                    replacement = OpenReviewedSystemDatabase(target, resolved, serverId, actor);
#pragma warning restore CA2000
                    // Re-read the reviewed store on this exact lifetime and require the unchanged
                    // administrator before the atomic cut-over.
                    PermissionSnapshot destination = replacement.GetSnapshotAsync(serverId).GetAwaiter().GetResult();
                    RequireSystemDatabaseDestinationAccess(actor, source, destination);
                    // When the destination had no snapshot at inspection there is nothing reviewed
                    // to compare against.
                    if (target.Snapshot != null)
                    {
                        RequireUnchangedSystemDatabaseDestination(target.StoreId, target.Snapshot, replacement.StoreId, destination);
                    }
                    // Re-reads the source and repeats the administrator check so that source
                    // changes made during the open still block the cut-over.
                    RequireUnchangedSystemDatabaseSource(source, ReadPermissionSnapshotForSystemDatabaseChange(actor));
                    RequireSystemDatabaseAdministrator(actor, source);
                    if (emptySourceRecovery)
                    {
                        RequireReviewedPinnedLocalRecovery(pending, target, actor);
                        PermissionPolicyValidator.Validate(destination);
                    }
                    else
                    {
                        // For a normal switch, the administrators named by
                        // AdministratorSafetySubjects must keep access unless an intentional reset
                        // was confirmed.
                        PermissionAdministratorSafety.RequirePreserved(source, destination, AdministratorSafetySubjects(actor), actor, request.ConfirmRecoveryAdministratorReset);
                    }
                    PermissionHostConfiguration updatedConfiguration = BuildSystemDatabaseConfiguration(previousConfiguration, target, replacement.StoreId, resolved);
                    LogSetting updatedSetting = LogSettingValues.Copy(request.Setting);
                    // The saved setting keeps the raw spelling, including placeholders, while the
                    // configuration is bound to the resolved connection.
                    updatedSetting.ConnectionString = raw;
                    // Configuration is persisted before the setting. ApplyingSystemDatabase stays
                    // true during the save so RequireReviewedSystemDatabaseSetting and the binding
                    // check do not reject the new connection as unreviewed.
                    PublishSystemDatabaseConfiguration(updatedConfiguration);
                    ApplyingSystemDatabase.Value = true;
                    try
                    {
                        SaveSystemDatabaseSetting(updatedSetting);
                    }
                    catch
                    {
                        // Restores the old setting and then the old configuration, and rethrows
                        // the original error on success. If the rollback itself fails, persisted
                        // state may already name the new store, so the replacement is activated,
                        // marked published so it is not disposed, and the administrator is told to
                        // review.
                        try
                        {
                            SaveSystemDatabaseSetting(previousSetting);
                            PublishSystemDatabaseConfiguration(previousConfiguration);
                        }
                        catch
                        {
                            ActivateSystemDatabase(updatedConfiguration, replacement);
                            published = true;
                            throw new InvalidOperationException("The system database save could not be rolled back. Sign in using an existing local administrator or recovery method and review the system database settings before continuing.");
                        }
                        throw;
                    }
                    finally { ApplyingSystemDatabase.Value = false; }
                    // Memory switches only after both saves succeed. The old store is disposed
                    // after published is set, so a disposal error never disposes the active
                    // replacement.
                    ActivateSystemDatabase(updatedConfiguration, replacement);
                    published = true;
                    previousStore.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
                finally
                {
                    if (!published && replacement != null)
                        replacement.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Skips the check for admin-only app service hosts, during Apply, and for a desktop editor
        /// without the web editor. Otherwise a saved connection must equal the loaded one after
        /// trimming, so any new connection must go through Preview and Apply. Without a loaded
        /// connection there is nothing to compare.
        /// </summary>
        internal static void RequireReviewedSystemDatabaseSetting(string rawConnection)
        {
            if (IsAppServiceAdminOnly || ApplyingSystemDatabase.Value
                || (DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled)) return;
            lock (SyncRoot)
            {
                if (!TryGetSystemDatabaseConnection(out string current)) return;
                if (!string.Equals((current ?? string.Empty).Trim(), (rawConnection ?? string.Empty).Trim(), StringComparison.Ordinal))
                {
                    throw new ArgumentException("Review the system database change in Server Settings before saving. Destination permissions will be used; existing permissions will not be copied.");
                }
                RequireCurrentSystemDatabaseBinding();
            }
        }

        /// <summary>
        /// Has two paths. With azureSecurityStorage loaded, both the SQL binding and the digest of
        /// the loaded connection are checked. Otherwise only configurations that follow the system
        /// database are compared by digest. Both paths are skipped during Apply.
        /// </summary>
        private static void RequireCurrentSystemDatabaseBinding()
        {
            // A saved connection is not spelling-sensitive: re-resolving it must still name
            // the loaded Azure binding.
            if (azureSecurityStorage != null && !ApplyingSystemDatabase.Value)
            {
                AzureAppServiceSecurityStorage.RequireSqlServerBinding(
                    SystemDatabaseConfiguration.Provider,
                    SystemDatabaseConfiguration.FollowsSystemDatabase,
                    SystemDatabaseConfiguration.SystemDatabaseConnectionDigest);
                bool present = TryGetSystemDatabaseConnection(out string loaded);
                string resolved = string.Empty;
                // A connection that fails to resolve is reported as a changed binding rather than
                // as its own error.
                try { if (present) resolved = ResolvePermissionSystemDatabaseConnection(loaded); }
                catch { throw SystemDatabaseBindingChanged(); }
                AzureAppServiceSecurityStorage.RequireLoadedSystemDatabaseBinding(
                    present,
                    !string.IsNullOrWhiteSpace(resolved),
                    SystemDatabaseConfiguration.SystemDatabaseConnectionDigest,
                    HashValue(resolved));
                return;
            }
            // A configuration bound to the exact resolved connection remains valid even when
            // its spelling changes; mismatched pairs fail.
            if (SystemDatabaseConfiguration?.FollowsSystemDatabase != true || ApplyingSystemDatabase.Value
                || !TryGetSystemDatabaseConnection(out string currentConnection))
            {
                return;
            }
            string currentResolved;
            try
            {
                // The comparison uses the hash of the resolved value, so changing a placeholder
                // spelling that resolves to the same connection still passes.
                currentResolved = HashValue(ResolvePermissionSystemDatabaseConnection(currentConnection));
            }
            catch
            {
                throw SystemDatabaseBindingChanged();
            }
            if (!string.Equals(currentResolved, SystemDatabaseConfiguration.SystemDatabaseConnectionDigest, StringComparison.Ordinal))
            {
                throw SystemDatabaseBindingChanged();
            }
        }

        private static InvalidOperationException SystemDatabaseBindingChanged()
        {
            return new InvalidOperationException(
                "The system database connection no longer matches its reviewed permissions store. An existing local administrator or recovery session must review Server Settings. No alternate permissions have been adopted.");
        }

        /// <summary>
        /// Initializes the real store when no override is set. A SQL store error, identity error or
        /// unregistered server returns null only for an independent local administrator, which lets
        /// them repair the store; every other failure propagates.
        /// </summary>
        private static PermissionSnapshot ReadPermissionSnapshotForSystemDatabaseChange(AdminRequestIdentity actor)
        {
            if (SystemDatabaseFixture.Value == null) InitializePermissionStore(LoadSecurityState());
            try { return SystemDatabaseStore.GetSnapshotAsync(SystemDatabaseConfiguration.ServerId).GetAwaiter().GetResult(); }
            catch (Exception ex) when (IsIndependentLocalAdministrator(actor)
                && SystemDatabaseConfiguration.Provider == PermissionStoreProvider.SqlServer
                && (ex is DbException || ex is PermissionStoreIdentityException
                || ex is PermissionServerNotRegisteredException))
            {
                // An existing local administrator may replace or repair an unreadable SQL store.
                return null;
            }
        }

        /// <summary>
        /// Availability must match: a source that was unreadable at review and is readable now, or
        /// the reverse, throws before any content comparison.
        /// </summary>
        private static void RequireUnchangedSystemDatabaseSource(PermissionSnapshot reviewed, PermissionSnapshot current)
        {
            if ((reviewed == null) != (current == null))
                throw new ArgumentException("The current permissions database availability changed after review. Review the system database selection again.");
            if (reviewed != null)
                RequireUnchangedPermissionMigrationSource(reviewed, current);
        }
        /// <summary>
        /// Prefers the override setting, then the loaded setting under Guid.Empty, then an empty
        /// LogSetting when none is loaded.
        /// </summary>
        private static LogSetting CurrentSystemDatabaseSetting()
        {
            return LogSettingValues.Copy(SystemDatabaseFixture.Value?.Setting
                ?? WorkflowHost.Instance.GetLogSetting(Guid.Empty) ?? new LogSetting());
        }
        /// <summary>
        /// Trimmed and never null, so ordinal comparisons against the pending record are stable.
        /// </summary>
        private static string CurrentSystemDatabaseConnection()
        {
            return (CurrentSystemDatabaseSetting().ConnectionString ?? string.Empty).Trim();
        }
        /// <summary>
        /// Always true with an override; otherwise it reports whether a system database connection
        /// is loaded.
        /// </summary>
        private static bool TryGetSystemDatabaseConnection(out string connection)
        {
            if (SystemDatabaseFixture.Value == null) return WorkflowHost.TryGetLoadedSystemDatabaseConnection(out connection);
            connection = SystemDatabaseFixture.Value.Setting.ConnectionString ?? string.Empty;
            return true;
        }
        /// <summary>
        /// Without an override, the setting is written under Guid.Empty. With one,
        /// BeforeSaveSetting runs first, and an exception there drives Apply's rollback path.
        /// </summary>
        private static void SaveSystemDatabaseSetting(LogSetting setting)
        {
            var fixture = SystemDatabaseFixture.Value;
            if (fixture == null) { WorkflowHost.Instance.AddLogSetting(Guid.Empty, setting); return; }
            fixture.BeforeSaveSetting?.Invoke(setting);
            fixture.Setting = LogSettingValues.Copy(setting);
        }
        /// <summary>
        /// Persists only; the in-memory configuration changes in ActivateSystemDatabase.
        /// </summary>
        private static void PublishSystemDatabaseConfiguration(PermissionHostConfiguration configuration)
        {
            var fixture = SystemDatabaseFixture.Value;
            if (fixture == null) SavePermissionConfiguration(configuration);
            else
            {
                fixture.BeforePublishConfiguration?.Invoke();
                fixture.PersistedConfiguration = ClonePermissionValue(configuration);
            }
        }
        /// <summary>
        /// Swaps configuration and store together so readers never see a configuration paired with
        /// another store.
        /// </summary>
        private static void ActivateSystemDatabase(
            PermissionHostConfiguration configuration, IPermissionStore store)
        {
            var fixture = SystemDatabaseFixture.Value;
            if (fixture == null) { permissionConfiguration = configuration; permissionStore = store; }
            else { fixture.Configuration = configuration; fixture.Store = store; }
        }
        /// <summary>
        /// Blank input gives an empty string. Otherwise the trimmed value has global variable
        /// placeholders replaced, or uses the override resolver, before SQL normalization. Override
        /// databases registered as SQL go through ValidateExternalSqlConnection instead.
        /// </summary>
        private static string ResolvePermissionSystemDatabaseConnection(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string resolved = SystemDatabaseFixture.Value != null
                ? SystemDatabaseFixture.Value.ResolveConnection(raw.Trim())
                : DravaZo.GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(raw.Trim());
            var fixture = SystemDatabaseFixture.Value;
            if (fixture?.ValidateExternalSqlConnection != null
                && fixture.Databases.TryGetValue(resolved, out var options)
                && options.Provider == PermissionStoreProvider.SqlServer)
            {
                return fixture.ValidateExternalSqlConnection(resolved);
            }
            return NormalizePermissionSqlConnection(resolved, fixture != null
                ? SystemDatabaseConnectionPolicy.SelectProvider(resolved, false, false)
                : (DataProviders?)null);
        }
        /// <summary>
        /// Trims and upper-cases the server but not the catalog, so "srv " with "Perm" and "SRV"
        /// with "Perm" give the same key, while "perm" differs. The unit separator keeps "ab"+"c"
        /// and "a"+"bc" apart.
        /// </summary>
        private static string SystemDatabaseDestinationKey(string connection)
        {
            var builder = new SqlConnectionStringBuilder(connection);
            return HashValue(builder.DataSource.Trim().ToUpperInvariant() + "\u001F" + builder.InitialCatalog);
        }
    }
}
