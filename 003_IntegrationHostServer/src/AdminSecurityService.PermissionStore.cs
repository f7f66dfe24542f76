/*
 * Opens, creates and queries the permission-policy store behind the admin console, and decides
 * whether a signed-in identity may use a capability on a server or a workflow. The first snapshot
 * read, taken under SyncRoot, runs InitializePermissionStore. That either reopens the store
 * described by PermissionStore.json or creates a new SQLite store seeded from the legacy security
 * state. The shared permissionStore and permissionConfiguration fields then serve later reads.
 * Requests pass through RequireCapability or CanCapability into CanCapabilityForIdentity, which
 * uses host-specific rules or evaluates the snapshot, and the management licence is checked only
 * after access is allowed. When PermissionFixture.Value is set, its identity, snapshot and
 * security state replace the live ones wherever they are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using IntegrationHost.Authorization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server {
    public static partial class AdminSecurityService {
        /// <summary>
        /// Enum.TryParse alone also accepts numeric strings and surrounding whitespace, so two more
        /// checks follow. IsDefined rejects undefined numbers. The ordinal name comparison rejects
        /// any spelling other than the exact member name, so "1" or " Sqlite" throws even when it
        /// parses. A null name fails TryParse and throws too.
        /// </summary>
        internal static PermissionStoreProvider ParsePermissionStorageProvider(string providerName) {
            if (!Enum.TryParse(providerName, false, out PermissionStoreProvider provider) || !Enum.IsDefined(typeof(PermissionStoreProvider), provider) || !string.Equals(provider.ToString(), providerName, StringComparison.Ordinal)) {
                throw new ArgumentException("Select SQLite or SQL Server.");
            }

            return provider;
        }

        internal static void RequireUnchangedPermissionMigrationSource(Types.PermissionSnapshot reviewed, Types.PermissionSnapshot current) {
            // All of these must match: both snapshots present, the same store, the same server,
            // the same revision and the same canonical policy content. The exception carries the
            // current revision, or 0 when current is null.
            if (reviewed is null || current is null || reviewed.StoreId != current.StoreId || reviewed.ServerId != current.ServerId || reviewed.Revision != current.Revision || !PermissionPoliciesEquivalent(reviewed, current)) {
                throw new IntegrationHost.Authorization.PermissionConcurrencyException(current?.Revision ?? 0);
            }
        }

        internal static bool PermissionPoliciesEquivalent(Types.PermissionSnapshot expected, Types.PermissionSnapshot actual) {
            // Two null snapshots are not treated as equivalent.
            if (expected is null || actual is null) {
                return false;
            }

            // Every serialized property takes part in the comparison, including the store ID,
            // server ID and revision, not just roles and assignments.
            JToken expectedToken = CanonicalPermissionToken(JToken.FromObject(expected));
            JToken actualToken = CanonicalPermissionToken(JToken.FromObject(actual));
            return JToken.DeepEquals(expectedToken, actualToken);
        }

        /// <summary>
        /// Recursively sorts object properties by name and array elements by their compact JSON
        /// text, both ordinally, so ordering differences are ignored. For example, ["b","a"] and
        /// ["a","b"] both become ["a","b"]. Elements are canonicalized before sorting, so two
        /// objects whose properties were listed in different orders sort to the same place.
        /// Duplicates are kept, so [x,x] still differs from [x]. Leaf values are deep-cloned, so
        /// the result shares no tokens with the input.
        /// </summary>
        static JToken CanonicalPermissionToken(JToken token) {
            if (token is JObject obj) {
                return new JObject(obj.Properties().OrderBy(item => item.Name, StringComparer.Ordinal)
                    .Select(item => new JProperty(item.Name, CanonicalPermissionToken(item.Value))));
            }
            if (token is JArray array) {
                return new JArray(array.Select(CanonicalPermissionToken).OrderBy(item => item.ToString(Newtonsoft.Json.Formatting.None), StringComparer.Ordinal));
            }
            return token.DeepClone();
        }

        static void RequireMigrationAdministrator(AdminRequestIdentity actor, Types.PermissionSnapshot snapshot) {
            // Checks against the snapshot passed in rather than a fresh read, so the decision uses
            // the same state the migration was reviewed against.
            if (!CanCapabilityForIdentity(actor, Types.PermissionResourceKind.Server, snapshot.ServerId, "Server.Administer", snapshot)) {
                throw new UnauthorizedAccessException("Server administration access was revoked.");
            }
        }

        internal static string PermissionMigrationDigest(Types.PermissionStorageMigrationRequest request) {
            // Fields are hashed as a fixed-order JSON array, so changing the order or the field
            // set changes every digest. Null strings become empty strings, and the revision is
            // formatted with the invariant culture so the digest does not depend on the thread
            // culture.
            return HashValue(JsonConvert.SerializeObject(new[] {
                request.Provider ?? string.Empty,
                request.ConnectionString ?? string.Empty,
                request.ExpectedStoreId ?? string.Empty,
                request.CreateStore.ToString(),
                request.ExpectedRevision.ToString(CultureInfo.InvariantCulture),
                request.ConfirmRecoveryAdministratorReset.ToString()
            }));
        }

        static string PermissionConfigurationPath => Path.Combine(SecurityDirectoryPath, "PermissionStore.json");

        /// <summary>
        /// Sources are tried in this order: the App Service hosting ID, the fixture snapshot,
        /// "desktop-editor" when only the desktop editor host is enabled, and the live snapshot.
        /// The last can trigger store initialization.
        /// </summary>
        internal static string PermissionsServerId => IsAppServiceAdminOnly ? CurrentAppServiceHosting.ServerId : (PermissionFixture.Value?.Snapshot.ServerId ?? ((DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) ? "desktop-editor" : GetPermissionSnapshot().ServerId));

        internal static string PermissionProtectedDirectory => SecurityDirectoryPath;

        /// <summary>
        /// Runs the setup only once; after permissionStore is set, every call returns at once.
        /// Callers hold SyncRoot. An existing configuration is always reopened, and a new store is
        /// created only when neither the configuration nor the legacy database file exists.
        /// </summary>
        static void InitializePermissionStore(AdminSecurityState legacy) {
            if (IsAppServiceAdminOnly || permissionStore != null) {
                return;
            }

            EnsureSecurityDirectory();
            string legacyDatabasePath = Path.Combine(SecurityDirectoryPath, "Permissions.sqlite");
            if (File.Exists(PermissionConfigurationPath)) {
                PermissionHostConfiguration loaded = JsonConvert.DeserializeObject<PermissionHostConfiguration>(IntegrationHost.Authorization.AtomicSecurityFile.ReadRequiredText(PermissionConfigurationPath, azureSecurityStorage)) ?? throw new InvalidDataException("The permission-store configuration is invalid. Restore its verified backup.");
                // A configuration whose server ID is not a GUID, or whose store ID is blank, is
                // rejected rather than repaired or replaced.
                if (!Guid.TryParse(loaded.ServerId, out _) || string.IsNullOrWhiteSpace(loaded.StoreId)) {
                    throw new InvalidDataException("The permission-store identity is invalid. Automatic adoption is prohibited.");
                }
                if (azureSecurityStorage is not null) {
                    AzureAppServiceSecurityStorage.RequireSqlServerBinding(loaded.Provider, loaded.FollowsSystemDatabase, loaded.SystemDatabaseConnectionDigest);
                }
                // SQL Server is opened with the deferred factory call and is not read here. Other
                // providers are opened and then read once below, so a broken SQLite store fails at
                // startup.
                IntegrationHost.Authorization.IPermissionStore opened = loaded.Provider == PermissionStoreProvider.SqlServer ? IntegrationHost.Authorization.PermissionStoreFactory.OpenDeferredSqlServer(StoreOptions(loaded)) : IntegrationHost.Authorization.PermissionStoreFactory.OpenAsync(StoreOptions(loaded)).GetAwaiter().GetResult();
                // The shared fields are assigned only after the open succeeds. On any failure the
                // opened store is disposed and the exception rethrown, leaving permissionStore
                // null so a later call retries.
                try {
                    if (loaded.Provider != PermissionStoreProvider.SqlServer) {
                        opened.GetSnapshotAsync(loaded.ServerId).GetAwaiter().GetResult();
                    }
                    permissionConfiguration = loaded;
                    permissionStore = opened;
                } catch {
                    opened.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    throw;
                }
                return;
            }

            // With Azure security storage, the creation path runs only if RequireSqlServerBinding
            // returns for a SQLite binding with no system database.
            if (azureSecurityStorage is not null) {
                AzureAppServiceSecurityStorage.RequireSqlServerBinding(PermissionStoreProvider.Sqlite, false, "");
            }

            // An unnamed Permissions.sqlite left without its configuration stops startup, so no
            // second store is created beside it.
            if (File.Exists(legacyDatabasePath)) {
                throw new InvalidDataException("A permission database exists without its identity configuration. Recover the matching PermissionStore.json; it will not be adopted automatically.");
            }

            // The legacy policy is built and validated before any database file exists, so invalid
            // legacy data throws before a store is created.
            string serverId = Guid.NewGuid().ToString("D");
            Types.PermissionSnapshot legacySnapshot = BuildValidatedInitialPermissionSnapshot(legacy, serverId);
            // A random file name means a new store never opens an existing database file. The name
            // is recorded in the configuration so later starts find it.
            string databaseFileName = "Permissions-" + Guid.NewGuid().ToString("N") + ".sqlite";
            IntegrationHost.Authorization.IPermissionStore store = IntegrationHost.Authorization.PermissionStoreFactory.CreateAsync(new IntegrationHost.Authorization.PermissionStoreOptions { SqlitePath = PermissionSqlitePath(databaseFileName) }).GetAwaiter().GetResult();
            bool transferred = false;
            try {
                // The order is: register the server, copy the store ID and registration revision
                // into the policy, save with that revision as the expected one, read it back, and
                // only then write the configuration. A failure at any earlier step leaves no
                // configuration pointing at the new file.
                Types.PermissionSnapshot created = store.RegisterServerAsync(serverId, store.StoreId, new IntegrationHost.Authorization.PermissionAuditActor("local-installation")).GetAwaiter().GetResult();
                // The store ID generated while building the policy is replaced by the created
                // store's ID, so the saved snapshot names the store that holds it.
                legacySnapshot.StoreId = store.StoreId;
                legacySnapshot.Revision = created.Revision;
                store.SaveAsync(serverId, new Types.PermissionSaveRequest { ExpectedRevision = created.Revision, Snapshot = legacySnapshot }, new IntegrationHost.Authorization.PermissionAuditActor("legacy-json-migration-v1")).GetAwaiter().GetResult();
                store.GetSnapshotAsync(serverId).GetAwaiter().GetResult();

                PermissionHostConfiguration configuration = new PermissionHostConfiguration {
                    ServerId = serverId,
                    StoreId = store.StoreId,
                    Provider = PermissionStoreProvider.Sqlite,
                    SqliteFileName = databaseFileName,
                    LegacyMigrationVersion = 1
                };
                // The configuration is written through AtomicSecurityFile before the shared fields
                // are set, so the in-memory store never runs ahead of what a restart would reopen.
                SavePermissionConfiguration(configuration);
                permissionConfiguration = configuration;
                permissionStore = store;
                // Marks that ownership of the store has passed to permissionStore, so the finally
                // block must not dispose it.
                transferred = true;
            } finally {
                if (!transferred) {
                    // Only the handle is closed; the randomly named database file is not deleted.
                    store.DisposeAsync().AsTask().GetAwaiter().GetResult();
                    // Preserve any verified store until its identity can be recovered; never adopt a detached database.
                }
            }
        }

        /// <summary>
        /// Converts the legacy state onto a new snapshot with a random store ID and the default
        /// revision. The validator's exception reaches the caller, so no store is created from a
        /// policy it rejects.
        /// </summary>
        internal static Types.PermissionSnapshot BuildValidatedInitialPermissionSnapshot(AdminSecurityState legacy, string serverId) {
            Types.PermissionSnapshot snapshot = BuildLegacyPermissionSnapshot(legacy, new Types.PermissionSnapshot {
                ServerId = serverId,
                StoreId = Guid.NewGuid().ToString("N")
            });
            IntegrationHost.Authorization.PermissionPolicyValidator.Validate(snapshot);
            return snapshot;
        }

        static IntegrationHost.Authorization.PermissionStoreOptions StoreOptions(PermissionHostConfiguration configuration) {
            // SqlitePath is set only for the SQLite provider. The connection string is unprotected
            // with the key at OidcSecretKeyPath only when a protected value is stored, and is
            // otherwise empty.
            return new IntegrationHost.Authorization.PermissionStoreOptions {
                Provider = configuration.Provider,
                SqlitePath = configuration.Provider == PermissionStoreProvider.Sqlite ? PermissionSqlitePath(configuration.SqliteFileName) : string.Empty,
                ExpectedStoreId = configuration.StoreId,
                ConnectionString = string.IsNullOrEmpty(configuration.ProtectedConnectionString) ? string.Empty : AdminSecretProtector.Unprotect(configuration.ProtectedConnectionString, OidcSecretKeyPath)
            };
        }

        static void SavePermissionConfiguration(PermissionHostConfiguration configuration) {
            // Writes indented JSON through AtomicSecurityFile, using Azure security storage when
            // it is configured.
            IntegrationHost.Authorization.AtomicSecurityFile.WriteAllText(PermissionConfigurationPath, JsonConvert.SerializeObject(configuration, Newtonsoft.Json.Formatting.Indented), null, azureSecurityStorage);
        }

        static string PermissionSqlitePath(string fileName) {
            // With Azure security storage, every request for a SQLite path runs the binding check
            // first.
            if (azureSecurityStorage is not null) {
                AzureAppServiceSecurityStorage.RequireSqlServerBinding(PermissionStoreProvider.Sqlite, false, "");
            }
            // An empty name falls back to the legacy Permissions.sqlite.
            if (string.IsNullOrEmpty(fileName)) {
                fileName = "Permissions.sqlite";
            }
            // The name must be a bare file name with no directory parts, contain no invalid
            // characters, and end in ".sqlite" with that exact case. For example, "..\x.sqlite"
            // fails because GetFileName returns "x.sqlite", and "p.SQLITE" fails the suffix test.
            if (!string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !fileName.EndsWith(".sqlite", StringComparison.Ordinal)) {
                throw new InvalidDataException("The permission database filename is invalid.");
            }
            return Path.Combine(SecurityDirectoryPath, fileName);
        }

        static Types.PermissionSnapshot GetPermissionSnapshot() {
            RequireRoleStorageAvailable();
            // The counter counts every call, fixture reads included.
            Interlocked.Increment(ref PermissionSnapshotReads);
            if (PermissionFixture.Value != null) {
                // A fixture serves snapshots without the lock or the store. A SnapshotSource
                // result wins, and a null result falls back to the fixed Snapshot.
                return PermissionFixture.Value.SnapshotSource?.Invoke() ?? PermissionFixture.Value.Snapshot;
            }

            lock (SyncRoot) {
                // LoadSecurityState runs on every call, even when the store is already open,
                // because the argument is evaluated before InitializePermissionStore returns
                // early.
                InitializePermissionStore(LoadSecurityState());
                RequireCurrentSystemDatabaseBinding();
                // Each call reads the store afresh; no snapshot is cached here.
                return permissionStore.GetSnapshotAsync(permissionConfiguration.ServerId).GetAwaiter().GetResult();
            }
        }

        static IntegrationHost.Authorization.PermissionSubject PermissionSubjectFor(AdminRequestIdentity identity) {
            // The user reference uses the external issuer and subject. A null group list becomes
            // empty, and a group whose type is unsupported throws InvalidDataException.
            return new IntegrationHost.Authorization.PermissionSubject {
                UserRef = new Types.PermissionPrincipalRef {
                    Type = Types.PermissionPrincipalType.User,
                    Issuer = identity.ExternalIssuer,
                    SubjectId = identity.ExternalSubject
                },
                GroupRefs = (identity.Groups ?? new())
                    .Select(PermissionPrincipalFor)
                    .ToList()
            };
        }

        static Types.PermissionPrincipalRef PermissionPrincipalFor(ExternalPrincipalRecord principal) {
            return new Types.PermissionPrincipalRef {
                Type = PermissionPrincipalTypeFor(principal.PrincipalType),
                Issuer = principal.Issuer,
                SubjectId = principal.PrincipalId
            };
        }
        static Types.PermissionPrincipalType PermissionPrincipalTypeFor(string principalType) {
            // Type names match case-insensitively, and a blank type counts as a user, so "GROUP"
            // maps to Group and "" maps to User.
            if (string.IsNullOrWhiteSpace(principalType) || string.Equals(principalType, PrincipalTypeUser, StringComparison.OrdinalIgnoreCase)) {
                return Types.PermissionPrincipalType.User;
            }
            if (string.Equals(principalType, PrincipalTypeGroup, StringComparison.OrdinalIgnoreCase)) {
                return Types.PermissionPrincipalType.Group;
            }
            throw new InvalidDataException("A legacy principal has an unsupported principal type.");
        }

        internal static AdminRequestIdentity RequireCapability(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method, Types.PermissionResourceKind resourceKind, string resourceId, string capabilityId) {
            // A fixture identity replaces request validation completely.
            AdminRequestIdentity identity = PermissionFixture.Value?.Identity ?? ValidateAuthenticatedRequest(cookieHeader, requestAuthenticated, csrfHeader, method);
            // For session-authenticated mutations, the request token must match exactly under
            // ordinal comparison, and a null header is compared as empty.
            if (!identity.IsAuthenticated || (identity.IsSessionAuthentication && AdminRelayRules.IsMutation(method) && !string.Equals(identity.CsrfToken, csrfHeader ?? string.Empty, StringComparison.Ordinal))) {
                throw new UnauthorizedAccessException("Authentication and a valid request token are required.");
            }
            // Authorization runs before the licence check, so a caller without permission gets
            // UnauthorizedAccessException instead of a licence failure.
            if (!CanCapabilityForIdentity(identity, resourceKind, resourceId, capabilityId)) {
                throw new UnauthorizedAccessException("This action is not permitted for the selected resource.");
            }
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) {
                WorkflowHost.Instance.RequireManagementLicense();
            }
            return identity;
        }
        internal static bool CanCapability(string cookieHeader, bool requestAuthenticated, Types.PermissionResourceKind resourceKind, string resourceId, string capabilityId) {
            // Validates without touching the session and as a GET with no request token, so no
            // token check applies. A denial returns false instead of throwing.
            AdminRequestIdentity identity = PermissionFixture.Value?.Identity ?? ValidateAuthenticatedRequestNoTouch(cookieHeader, requestAuthenticated, string.Empty, "GET");
            return RequireLicenseForAllowedManagement(CanCapabilityForIdentity(identity, resourceKind, resourceId, capabilityId));
        }
        static bool RequireLicenseForAllowedManagement(bool allowed) {
            // The licence is checked only for an allowed action and only when neither editor host
            // is enabled. A licence failure throws even from the bool-returning CanCapability.
            if (allowed && !DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) {
                WorkflowHost.Instance.RequireManagementLicense();
            }
            return allowed;
        }

        internal static AdminRequestIdentity RequireManagementAdministratorRequest(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method) {
            AdminRequestIdentity identity = ValidateAdministratorRequest(cookieHeader, requestAuthenticated, csrfHeader, method);
            // Passing true makes the licence check unconditional once administrator validation
            // succeeds.
            RequireLicenseForAllowedManagement(true);
            return identity;
        }

        internal static AdminRequestIdentity RequireManagementAdministratorRequestNoTouch(string cookieHeader, bool requestAuthenticated, string csrfHeader, string method) {
            // Same as RequireManagementAdministratorRequest, but validates without touching the
            // session.
            AdminRequestIdentity identity = ValidateAdministratorRequestNoTouch(cookieHeader, requestAuthenticated, csrfHeader, method);
            RequireLicenseForAllowedManagement(true);
            return identity;
        }

        static bool CanCapabilityForIdentity(AdminRequestIdentity identity, Types.PermissionResourceKind kind, string id, string capability, Types.PermissionSnapshot snapshot = null) {
            // These cheap rejections run before any snapshot is read: a missing or unauthenticated
            // identity, a capability that does not apply to the resource kind, or a blank resource
            // ID.
            if (identity?.IsAuthenticated != true || !Types.PermissionCapabilities.AppliesTo(capability, kind) || string.IsNullOrWhiteSpace(id)) {
                return false;
            }
            // A workflow ID must be a non-empty GUID; for example, "abc" and the all-zero GUID are
            // both denied.
            if (kind == Types.PermissionResourceKind.Workflow && (!Guid.TryParse(id, out Guid workflowId) || workflowId == Guid.Empty)) {
                return false;
            }
            // In desktop-editor-only hosting without a fixture, policy is not consulted. Only
            // non-OIDC administrators are allowed, and server resources must be "desktop-editor".
            if (DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled && PermissionFixture.Value == null) {
                return identity.IsAdministrator && !string.Equals(identity.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase) &&
                    (kind != Types.PermissionResourceKind.Server || string.Equals(id, "desktop-editor", StringComparison.Ordinal));
            }
            // In App Service admin-only hosting, App Service administrators get every capability
            // except Permissions.Manage, and only on the hosting server.
            if (IsAppServiceAdminOnly) {
                return IsAppServiceAdministrator(identity) && capability != "Permissions.Manage" &&
                    (kind != Types.PermissionResourceKind.Server || string.Equals(id, CurrentAppServiceHosting.ServerId, StringComparison.Ordinal));
            }
            // A snapshot supplied by the caller is used as-is; otherwise a live one is read, which
            // may initialize the store.
            snapshot = snapshot ?? GetPermissionSnapshot();
            if (kind == Types.PermissionResourceKind.Server && !string.Equals(id, snapshot.ServerId, StringComparison.Ordinal)) {
                return false;
            }
            // Non-OIDC administrators bypass policy entirely, while OIDC administrators go through
            // evaluation like any other user.
            if (identity.IsAdministrator && !string.Equals(identity.AuthenticationMode, "OIDC", StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            var subject = PermissionSubjectFor(identity);
            // Server.Administer on the server resource grants every applicable capability. For
            // example, an OIDC user holding it is allowed Workflow.Edit on any valid workflow GUID
            // without a workflow-level assignment.
            var serverAdmin = IntegrationHost.Authorization.PermissionEvaluator.Evaluate(snapshot, subject, ServerResource(snapshot.ServerId), "Server.Administer");
            if (serverAdmin.Allowed) {
                return true;
            }
            // Otherwise the capability is evaluated on the requested resource itself.
            return IntegrationHost.Authorization.PermissionEvaluator.Evaluate(snapshot, subject, new Types.PermissionResourceRef {
                ServerId = snapshot.ServerId,
                Kind = kind,
                ResourceId = id
            }, capability).Allowed;
        }

        /// <summary>
        /// Unlike CanCapabilityForIdentity, there is no administrator-flag shortcut: only a policy
        /// grant of Server.Administer counts, and App Service admin-only hosting always returns
        /// false.
        /// </summary>
        static bool IsPermissionAdministrator(AdminRequestIdentity identity) {
            if (IsAppServiceAdminOnly) {
                return false;
            }
            var snapshot = GetPermissionSnapshot();
            return IntegrationHost.Authorization.PermissionEvaluator.Evaluate(snapshot, PermissionSubjectFor(identity), ServerResource(snapshot.ServerId), "Server.Administer").Allowed;
        }

        /// <summary>
        /// Checks server admission (Server.Access) from policy alone; App Service admin-only
        /// hosting always returns false.
        /// </summary>
        static bool HasPermissionAdmission(AdminRequestIdentity identity) {
            if (IsAppServiceAdminOnly) {
                return false;
            }
            var snapshot = GetPermissionSnapshot();
            return IntegrationHost.Authorization.PermissionEvaluator.Evaluate(snapshot, PermissionSubjectFor(identity), ServerResource(snapshot.ServerId), "Server.Access").Allowed;
        }

        static Types.PermissionResourceRef ServerResource(string serverId) => new() {
            ServerId = serverId,
            Kind = Types.PermissionResourceKind.Server,
            ResourceId = serverId
        };

        /// <summary>
        /// Only the IDs and revision are copied from the given snapshot, and roles start from the
        /// presets. Legacy collections that are null count as empty. Known principals are added
        /// first, so their display names and emails win over those on admin or workflow grants.
        /// </summary>
        internal static Types.PermissionSnapshot BuildLegacyPermissionSnapshot(AdminSecurityState legacy, Types.PermissionSnapshot empty) {
            Types.PermissionSnapshot policy = new Types.PermissionSnapshot {
                ServerId = empty.ServerId,
                StoreId = empty.StoreId,
                Revision = empty.Revision,
                Roles = Types.PermissionRolePresets.Create(empty.ServerId)
            };

            // This converted role includes payload view and export, matching its "includes message
            // data" name.
            string[] legacyWorkflowRead = {
                "Workflow.Status.View",
                "Workflow.History.View",
                "Workflow.Documentation.View",
                "Workflow.Definition.View",
                "Workflow.Payload.View",
                "Workflow.Payload.Export",
                "Workflow.Operate",
                "Workflow.Reprocess"
            };
            var legacyWorkflow = new Types.PermissionRole {
                Id = "legacy-workflow-access",
                ServerId = empty.ServerId,
                Name = "Legacy workflow access (includes message data)",
                CapabilityIds = legacyWorkflowRead.ToList()
            };
            // The edit, schedule and trace-simulation capabilities are added only when the legacy
            // setting allowed non-administrators to edit workflows.
            if (legacy.AllowWorkflowEditingByNonAdministrators) {
                legacyWorkflow.CapabilityIds.Add("Workflow.Edit");
                legacyWorkflow.CapabilityIds.Add("Workflow.Schedule.Edit");
                legacyWorkflow.CapabilityIds.Add("Workflow.Trace.Simulate");
            }
            policy.Roles.Add(legacyWorkflow);

            foreach (var principal in legacy.KnownPrincipals ?? new()) {
                var reference = PermissionPrincipalFor(principal);
                AddKnownPrincipal(policy, reference, principal.DisplayName, principal.Email);
            }

            // Each legacy administrator gets admission, a principal record and two administrator
            // assignments. One covers the server resource itself; the other covers current and
            // future workflow, system and workflow-folder children.
            foreach (var admin in legacy.AdminGrants ?? new()) {
                var principal = PermissionPrincipalFor(admin);
                AddServerAdmission(policy, principal);
                AddKnownPrincipal(policy, principal, admin.DisplayName, admin.Email);
                policy.Assignments.Add(new Types.PermissionAssignment {
                    Id = Guid.NewGuid().ToString("N"),
                    ServerId = policy.ServerId,
                    Principal = principal,
                    RoleId = "administrator",
                    Resources = new() { ServerResource(policy.ServerId) }
                });
                policy.Assignments.Add(new Types.PermissionAssignment {
                    Id = Guid.NewGuid().ToString("N"),
                    ServerId = policy.ServerId,
                    Principal = principal,
                    RoleId = "administrator",
                    ScopeKind = Types.PermissionScopeKind.AllResources,
                    ResourceKinds = new() { Types.PermissionResourceKind.Workflow, Types.PermissionResourceKind.System, Types.PermissionResourceKind.WorkflowFolder }
                });
            }

            // Admission and principal records are de-duplicated, but assignments are not, so two
            // identical legacy grants produce two assignments with different IDs.
            foreach (var grant in legacy.WorkflowAccessGrants ?? new()) {
                // An empty workflow ID aborts the whole conversion instead of skipping the grant.
                if (grant.WorkflowId == Guid.Empty) {
                    throw new InvalidDataException("A legacy workflow grant has no workflow ID.");
                }
                var principal = new Types.PermissionPrincipalRef {
                    Type = PermissionPrincipalTypeFor(grant.PrincipalType),
                    Issuer = grant.Issuer,
                    SubjectId = grant.PrincipalId
                };
                AddServerAdmission(policy, principal);
                AddKnownPrincipal(policy, principal, grant.DisplayName, string.Empty);
                policy.Assignments.Add(new Types.PermissionAssignment {
                    Id = Guid.NewGuid().ToString("N"),
                    ServerId = policy.ServerId,
                    Principal = principal,
                    RoleId = legacyWorkflow.Id,
                    Resources = new() { new Types.PermissionResourceRef { ServerId = policy.ServerId, Kind = Types.PermissionResourceKind.Workflow, ResourceId = grant.WorkflowId.ToString("D") } }
                });
            }
            return policy;
        }

        /// <summary>
        /// The type, issuer and subject must all match, with ordinal case-sensitive text, so
        /// subjects "Alice" and "alice" are different principals.
        /// </summary>
        static bool SamePrincipal(Types.PermissionPrincipalRef a, Types.PermissionPrincipalRef b) => a.Type == b.Type && string.Equals(a.Issuer, b.Issuer, StringComparison.Ordinal) && string.Equals(a.SubjectId, b.SubjectId, StringComparison.Ordinal);

        /// <summary>
        /// Keeps at most one admission grant per principal.
        /// </summary>
        static void AddServerAdmission(Types.PermissionSnapshot snapshot, Types.PermissionPrincipalRef principal) {
            if (!snapshot.ServerAccessGrants.Any(grant => SamePrincipal(grant.Principal, principal))) {
                snapshot.ServerAccessGrants.Add(new Types.ServerAccessGrant {
                    Id = Guid.NewGuid().ToString("N"),
                    ServerId = snapshot.ServerId,
                    Principal = principal
                });
            }
        }

        /// <summary>
        /// The first record for a principal wins, and later names or emails are ignored. Null
        /// values are stored as empty strings.
        /// </summary>
        static void AddKnownPrincipal(Types.PermissionSnapshot snapshot, Types.PermissionPrincipalRef principal, string name, string email) {
            if (!snapshot.Principals.Any(item => SamePrincipal(item.Principal, principal))) {
                snapshot.Principals.Add(new Types.PermissionPrincipalRecord {
                    Principal = principal,
                    DisplayName = name ?? string.Empty,
                    Email = email ?? string.Empty
                });
            }
        }

        static AdminRequestIdentity ValidatePermissionFixtureRequest(string csrfHeader, string method) {
            var identity = PermissionFixture.Value?.Identity;
            // Applies the same authentication and request-token rule as RequireCapability, but
            // only to the fixture identity; with no fixture it always throws.
            if (identity?.IsAuthenticated != true || (identity.IsSessionAuthentication && AdminRelayRules.IsMutation(method) && !string.Equals(identity.CsrfToken, csrfHeader ?? string.Empty, StringComparison.Ordinal))) {
                throw new UnauthorizedAccessException("Authentication and a valid request token are required.");
            }
            return identity;
        }

        /// <summary>
        /// Disposing the returned scope restores the previous fixture, so nested contexts unwind in
        /// reverse order.
        /// </summary>
        internal static IDisposable UsePermissionTestContext(Types.PermissionSnapshot snapshot, AdminRequestIdentity identity, AdminSecurityState securityState = null) {
            var previous = PermissionFixture.Value;
            PermissionFixture.Value = new PermissionTestContext { Snapshot = snapshot, Identity = identity, SecurityState = securityState };
            return new PermissionFixtureScope(() => PermissionFixture.Value = previous);
        }
        internal static void UsePermissionTestSnapshots(Func<Types.PermissionSnapshot> source) {
            // Changes the current context in place; each later snapshot read calls the source.
            var current = PermissionFixture.Value ?? throw new InvalidOperationException("A permission test context is required.");
            current.SnapshotSource = source;
        }
        /// <summary>
        /// Attachments and a relay handler are required; a null snapshot map becomes an empty
        /// dictionary.
        /// </summary>
        internal static void UseGatewayTestTargets(List<AttachedServerRecord> attachments, Dictionary<string, Types.PermissionSnapshot> targetSnapshots, Func<AttachmentSnapshot, AdminRelayRequest, AdminRelayResponse> relayHandler) {
            var current = PermissionFixture.Value ?? throw new InvalidOperationException("A permission test context is required.");
            current.Attachments = attachments ?? throw new ArgumentNullException(nameof(attachments));
            current.TargetSnapshots = targetSnapshots ?? new Dictionary<string, Types.PermissionSnapshot>();
            current.RelayHandler = relayHandler ?? throw new ArgumentNullException(nameof(relayHandler));
        }
        static AdminSecurityState LoadSsoSetupState() {
            // With a fixture set, the on-disk security state is never loaded, and a fixture
            // without a security state throws.
            if (PermissionFixture.Value != null) {
                return PermissionFixture.Value.SecurityState ?? throw new InvalidOperationException("An isolated SSO setup security state is required by this fixture.");
            }
            return LoadSecurityState();
        }
    }
}
