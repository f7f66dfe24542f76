/*
 * The helpers of the reviewed switch of the permission store to the system database. Permissions
 * follow the system database: an SQL Server system database holds them in its own tables, no
 * system database means the server's local SQLite store. Inspect reads what a destination holds
 * without changing it; open creates the store and registers this server where that is still
 * missing, seeding a new policy from the legacy security settings, never from the current store.
 */
using System;
using System.IO;
using DravaZo.Functions.Settings.Senders;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Microsoft.Data.SqlClient;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        /// <summary>
        /// A blank connection gives an empty string. Otherwise it must be a SQL Server connection
        /// (when a provider was detected, SqlClient) and is returned in its normalised spelling.
        /// </summary>
        static string NormalizePermissionSqlConnection(string connection, DataProviders? provider)
        {
            if (string.IsNullOrWhiteSpace(connection))
                return string.Empty;
            if (provider.HasValue && provider.Value != DataProviders.SqlClient)
                throw new ArgumentException("Permissions can follow only a SQL Server system database.");
            try
            {
                return new SqlConnectionStringBuilder(connection).ConnectionString;
            }
            catch (FormatException)
            {
                throw new ArgumentException("The system database connection string is not a valid SQL Server connection string.");
            }
        }

        static PermissionStoreOptions SystemDatabaseStoreOptions(string resolved, string sqliteFileName, string expectedStoreId)
        {
            if (SystemDatabaseFixture.Value?.Databases.TryGetValue(resolved, out PermissionStoreOptions options) == true)
                return new PermissionStoreOptions { Provider = options.Provider, SqlitePath = options.SqlitePath, ConnectionString = options.ConnectionString, ExpectedStoreId = expectedStoreId };
            return string.IsNullOrEmpty(resolved)
                ? new PermissionStoreOptions { Provider = PermissionStoreProvider.Sqlite, SqlitePath = PermissionSqlitePath(sqliteFileName), ExpectedStoreId = expectedStoreId }
                : new PermissionStoreOptions { Provider = PermissionStoreProvider.SqlServer, ConnectionString = resolved, ExpectedStoreId = expectedStoreId };
        }

        /// <summary>
        /// For a blank connection the destination is the local SQLite store: the configured one, or
        /// the one this server used before it followed the system database, or a new file.
        /// </summary>
        static PermissionDatabaseTarget InspectPermissionSystemDatabase(string resolved, string serverId)
        {
            PermissionHostConfiguration current = SystemDatabaseConfiguration;
            string sqliteFileName = string.IsNullOrEmpty(current?.SqliteFileName) ? "Permissions-" + Guid.NewGuid().ToString("N") + ".sqlite" : current.SqliteFileName;
            PermissionStoreOptions options = SystemDatabaseStoreOptions(resolved, sqliteFileName, string.Empty);
            var target = new PermissionDatabaseTarget { Provider = options.Provider, SqliteFileName = options.Provider == PermissionStoreProvider.Sqlite ? sqliteFileName : string.Empty };
            if (options.Provider == PermissionStoreProvider.Sqlite && !File.Exists(options.SqlitePath))
                return target;
            target.StoreId = PermissionStoreFactory.ReadStoreIdAsync(options).GetAwaiter().GetResult() ?? string.Empty;
            if (target.StoreId.Length == 0)
                return target;
            options.ExpectedStoreId = target.StoreId;
            IPermissionStore store = PermissionStoreFactory.OpenAsync(options).GetAwaiter().GetResult();
            try
            {
                target.Snapshot = store.GetSnapshotAsync(serverId).GetAwaiter().GetResult();
            }
            catch (PermissionServerNotRegisteredException)
            {
                target.Snapshot = null;
            }
            finally
            {
                store.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            return target;
        }

        /// <summary>Opens the reviewed destination, creating its store and registering this server where they are missing.</summary>
        static IPermissionStore OpenReviewedSystemDatabase(PermissionDatabaseTarget target, string resolved, string serverId, AdminRequestIdentity actor)
        {
            PermissionStoreOptions options = SystemDatabaseStoreOptions(resolved, target.SqliteFileName, target.StoreId);
            IPermissionStore store = string.IsNullOrEmpty(target.StoreId)
                ? PermissionStoreFactory.CreateAsync(options).GetAwaiter().GetResult()
                : PermissionStoreFactory.OpenAsync(options).GetAwaiter().GetResult();
            try
            {
                if (target.Snapshot == null)
                {
                    PermissionSnapshot created = store.RegisterServerAsync(serverId, store.StoreId, PermissionActor(actor)).GetAwaiter().GetResult();
                    if (!PermissionPolicyChanges.HasConfiguredAccess(created) && created.Roles.Count == 0)
                    {
                        AdminSecurityState legacy = PermissionFixture.Value?.SecurityState ?? (SystemDatabaseFixture.Value != null ? new AdminSecurityState() : LoadSecurityState());
                        PermissionSnapshot seeded = BuildValidatedInitialPermissionSnapshot(legacy, serverId);
                        seeded.StoreId = store.StoreId;
                        seeded.Revision = created.Revision;
                        store.SaveAsync(serverId, new PermissionSaveRequest { ExpectedRevision = created.Revision, Snapshot = seeded }, PermissionActor(actor)).GetAwaiter().GetResult();
                    }
                }
                return store;
            }
            catch
            {
                store.DisposeAsync().AsTask().GetAwaiter().GetResult();
                throw;
            }
        }

        static PermissionHostConfiguration BuildSystemDatabaseConfiguration(PermissionHostConfiguration previous, PermissionDatabaseTarget target, string storeId, string resolved)
        {
            bool sql = target.Provider == PermissionStoreProvider.SqlServer;
            return new PermissionHostConfiguration
            {
                ServerId = previous.ServerId,
                StoreId = storeId,
                Provider = target.Provider,
                SqliteFileName = sql ? previous.SqliteFileName : target.SqliteFileName,
                FollowsSystemDatabase = sql,
                SystemDatabaseConnectionDigest = sql ? HashValue(resolved) : string.Empty,
                ProtectedConnectionString = sql ? AdminSecretProtector.Protect(resolved, OidcSecretKeyPath) : string.Empty,
                LegacyMigrationVersion = previous.LegacyMigrationVersion
            };
        }

        /// <summary>An administrator of the current policy; with no readable policy, an administrator independent of it.</summary>
        static void RequireSystemDatabaseAdministrator(AdminRequestIdentity actor, PermissionSnapshot source)
        {
            if (IsIndependentLocalAdministrator(actor) || IsExplicitPermissionRecoveryAdministrator(actor)
                || (source != null && CanCapabilityForIdentity(actor, PermissionResourceKind.Server, source.ServerId, "Server.Administer", source)))
                return;
            throw new UnauthorizedAccessException("Server administration access is required to change where permissions are kept.");
        }

        /// <summary>An SSO administrator must stay an administrator under the destination's permissions.</summary>
        static void RequireSystemDatabaseDestinationAccess(AdminRequestIdentity actor, PermissionSnapshot source, PermissionSnapshot destination)
        {
            if (IsIndependentLocalAdministrator(actor))
                return;
            if (destination == null || !HasSsoAdministrator(destination, PermissionSubjectFor(actor)))
                throw new InvalidOperationException("You would not be an administrator under the destination's permissions. Ask an administrator there, or use a local administrator.");
        }

        static void RequireUnchangedSystemDatabaseDestination(string reviewedStoreId, PermissionSnapshot reviewed, string currentStoreId, PermissionSnapshot current)
        {
            if (!string.Equals(reviewedStoreId ?? string.Empty, currentStoreId ?? string.Empty, StringComparison.Ordinal) || (reviewed == null) != (current == null)
                || (reviewed != null && !PermissionPoliciesEquivalent(reviewed, current)))
                throw new ArgumentException("The destination permissions changed after review. Review the system database selection again.");
        }

        /// <summary>
        /// Recovery from an unreadable store: the same local password or recovery session that
        /// reviewed it applies it, onto a destination that already holds this server's permissions.
        /// </summary>
        static void RequireReviewedPinnedLocalRecovery(PermissionPendingSystemDatabase pending, PermissionDatabaseTarget target, AdminRequestIdentity actor)
        {
            if (!IsLocalPasswordRecoveryAdministrator(actor) || string.IsNullOrEmpty(pending.LocalPasswordSessionId)
                || !string.Equals(pending.LocalPasswordSessionId, actor.SessionId, StringComparison.Ordinal)
                || target?.Snapshot == null || !string.Equals(pending.Target?.StoreId, target.StoreId, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("Recovering from an unavailable permissions database needs the local administrator session that reviewed it, and a destination that already holds this server's permissions.");
        }
    }
}
