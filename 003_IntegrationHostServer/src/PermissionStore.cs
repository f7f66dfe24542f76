/*
 * The permission store: one database (a SQLite file, or a SQL Server database such as the system
 * database) that holds its own store id and, per registered server, the current policy with its
 * revision and an audit row for every change. Each operation opens its own connection. A save
 * names the revision it read; a store that has moved on answers PermissionConcurrencyException.
 * Opening checks the store id against the one the host configuration expects, so a database is
 * never adopted by accident.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;
using IntegrationHost.Types;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace IntegrationHost.Authorization;

/// <summary>
/// Chooses the database behind the store: SqlitePath is read only for Sqlite, ConnectionString only
/// for SqlServer.
/// </summary>
public enum PermissionStoreProvider
{
    Sqlite,
    SqlServer,
}

public sealed class PermissionStoreOptions
{
    public PermissionStoreProvider Provider { get; set; }
    public string SqlitePath { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
    /// <summary>Empty only while a store is created or inspected.</summary>
    public string ExpectedStoreId { get; set; } = string.Empty;
}

/// <summary>
/// Its id goes into each audit row; a null actor is recorded as an empty id.
/// </summary>
public sealed record PermissionAuditActor(string ActorId);

public interface IPermissionStore : IAsyncDisposable
{
    string StoreId { get; }
    Task<PermissionSnapshot> GetSnapshotAsync(string serverId);
    Task<PermissionSnapshot> RegisterServerAsync(string serverId, string expectedStoreId, PermissionAuditActor actor);
    Task<PermissionSnapshot> SaveAsync(string serverId, PermissionSaveRequest request, PermissionAuditActor actor);
}

public sealed class PermissionConcurrencyException : Exception
{
    /// <summary>
    /// Carries the revision the store now holds, so a caller can reload it and retry against that
    /// revision.
    /// </summary>
    public PermissionConcurrencyException(long currentRevision) : base("The permissions were changed by someone else. Reload them and try again.") => CurrentRevision = currentRevision;
    public long CurrentRevision { get; }
}

public sealed class PermissionStoreIdentityException : Exception
{
    public PermissionStoreIdentityException(string message) : base(message) { }
}

public sealed class PermissionServerNotRegisteredException : Exception
{
    public PermissionServerNotRegisteredException(string serverId) : base("The server " + serverId + " is not registered in this permissions store.") { }
}

public static class PermissionStoreFactory
{
    /// <summary>Creates a new SQLite store in a file that must not exist yet, or a store in an SQL Server database that holds none.</summary>
    public static async Task<IPermissionStore> CreateAsync(PermissionStoreOptions options)
    {
        // An existing SQLite file is refused outright; for SQL Server, CreateSchemaAsync refuses a
        // database that already holds a store id.
        if (options.Provider == PermissionStoreProvider.Sqlite && File.Exists(options.SqlitePath))
            throw new InvalidOperationException("The permission database file already exists.");
        // A fresh store id, 32 hex digits in the "N" form, written into the database by
        // CreateSchemaAsync.
        var store = new PermissionStore(options, Guid.NewGuid().ToString("N"));
        await store.CreateSchemaAsync().ConfigureAwait(false);
        return store;
    }

    /// <summary>Opens an existing store and checks its id now.</summary>
    public static async Task<IPermissionStore> OpenAsync(PermissionStoreOptions options)
    {
        // Checked first because the connection opens in ReadWrite mode, which would fail on a
        // missing file without naming the store.
        if (options.Provider == PermissionStoreProvider.Sqlite && !File.Exists(options.SqlitePath))
            throw new PermissionStoreIdentityException("The permission database file is missing.");
        var store = new PermissionStore(options, options.ExpectedStoreId);
        // Reads the database's id at once, so a wrong database fails on open and not at first use.
        await store.RequireIdentityAsync().ConfigureAwait(false);
        return store;
    }

    /// <summary>Opens an SQL Server store without connecting; its id is checked by the first operation.</summary>
    public static IPermissionStore OpenDeferredSqlServer(PermissionStoreOptions options)
        => new PermissionStore(options, options.ExpectedStoreId);

    /// <summary>The store id a database holds, or null when it holds no store.</summary>
    public static Task<string> ReadStoreIdAsync(PermissionStoreOptions options) => new PermissionStore(options, string.Empty).ReadStoreIdAsync();
}

sealed class PermissionStore : IPermissionStore
{
    readonly PermissionStoreOptions options;
    /// <summary>
    /// identityChecked is set once the database's id has matched or been written, after which
    /// operations of this instance skip the check; disposed makes OpenAsync refuse.
    /// </summary>
    bool identityChecked, disposed;

    /// <summary>
    /// The id is new on create, the expected one on open, and empty for ReadStoreIdAsync, whose
    /// empty id can never pass RequireIdentityAsync.
    /// </summary>
    internal PermissionStore(PermissionStoreOptions options, string storeId)
    {
        this.options = options;
        StoreId = storeId ?? string.Empty;
    }

    public string StoreId { get; }
    bool Sqlite => options.Provider == PermissionStoreProvider.Sqlite;

    /// <summary>
    /// Every call opens a new connection that the caller disposes. Only CreateSchemaAsync passes
    /// create, so any other operation on a missing SQLite file fails instead of creating an empty
    /// database; with pooling off, no pooled connection keeps the file open after an operation.
    /// </summary>
    async Task<DbConnection> OpenAsync(bool create = false)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        DbConnection connection = Sqlite
            ? new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = options.SqlitePath, Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite, Pooling = false }.ToString())
            : new SqlConnection(options.ConnectionString);
        await connection.OpenAsync().ConfigureAwait(false);
        return connection;
    }

    /// <summary>
    /// Binds every command to the given transaction (null outside one); a null value is sent as
    /// DBNull.Value, which is how ADO.NET passes SQL NULL.
    /// </summary>
    static DbCommand Command(DbConnection connection, DbTransaction transaction, string sql, params (string Name, object Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
        return command;
    }

    internal async Task CreateSchemaAsync()
    {
        await using var connection = await OpenAsync(true).ConfigureAwait(false);
        // The same three tables in each dialect; SQL Server has no CREATE TABLE IF NOT EXISTS, so
        // OBJECT_ID guards each statement.
        string[] tables = Sqlite
            ? new[] {
                "CREATE TABLE IF NOT EXISTS PermissionStoreIdentity (StoreId TEXT NOT NULL PRIMARY KEY)",
                "CREATE TABLE IF NOT EXISTS PermissionServers (ServerId TEXT NOT NULL PRIMARY KEY, Revision INTEGER NOT NULL, Policy TEXT NOT NULL)",
                "CREATE TABLE IF NOT EXISTS PermissionAudit (Id INTEGER PRIMARY KEY AUTOINCREMENT, ServerId TEXT NOT NULL, Revision INTEGER NOT NULL, ActorId TEXT NOT NULL, ChangedUtc TEXT NOT NULL, Policy TEXT NOT NULL)" }
            : new[] {
                "IF OBJECT_ID(N'dbo.PermissionStoreIdentity', N'U') IS NULL CREATE TABLE dbo.PermissionStoreIdentity (StoreId NVARCHAR(64) NOT NULL PRIMARY KEY)",
                "IF OBJECT_ID(N'dbo.PermissionServers', N'U') IS NULL CREATE TABLE dbo.PermissionServers (ServerId NVARCHAR(64) NOT NULL PRIMARY KEY, Revision BIGINT NOT NULL, Policy NVARCHAR(MAX) NOT NULL)",
                "IF OBJECT_ID(N'dbo.PermissionAudit', N'U') IS NULL CREATE TABLE dbo.PermissionAudit (Id BIGINT IDENTITY(1,1) PRIMARY KEY, ServerId NVARCHAR(64) NOT NULL, Revision BIGINT NOT NULL, ActorId NVARCHAR(256) NOT NULL, ChangedUtc DATETIME2 NOT NULL, Policy NVARCHAR(MAX) NOT NULL)" };
        // Creating the tables, checking for an existing id and inserting the new one share one
        // transaction; a throw leaves it uncommitted, so it rolls back on dispose.
        await using var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false);
        foreach (var sql in tables)
            await Command(connection, transaction, sql).ExecuteNonQueryAsync().ConfigureAwait(false);
        // Tables already present are kept, but a database that already holds a store id is
        // refused, so it is never taken over.
        if (await ReadStoreIdAsync(connection, transaction).ConfigureAwait(false) != null)
            throw new PermissionStoreIdentityException("The database already holds a permissions store.");
        await Command(connection, transaction, "INSERT INTO PermissionStoreIdentity (StoreId) VALUES (@storeId)", ("@storeId", StoreId)).ExecuteNonQueryAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
        // The id was just written, so this instance needs no later check.
        identityChecked = true;
    }

    async Task<string> ReadStoreIdAsync(DbConnection connection, DbTransaction transaction)
    {
        string exists = Sqlite
            ? "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'PermissionStoreIdentity'"
            : "SELECT COUNT(*) FROM sys.tables WHERE name = 'PermissionStoreIdentity'";
        // The table is looked up first, so a database without a store answers null instead of
        // failing on a missing table.
        if (Convert.ToInt64(await Command(connection, transaction, exists).ExecuteScalarAsync().ConfigureAwait(false)) == 0)
            return null;
        // MIN picks one id deterministically; on an empty table it yields DBNull, which is not a
        // string, so the answer is null, as it is for an empty id.
        return await Command(connection, transaction, "SELECT MIN(StoreId) FROM PermissionStoreIdentity").ExecuteScalarAsync().ConfigureAwait(false) is string id && id.Length > 0 ? id : null;
    }

    internal async Task<string> ReadStoreIdAsync()
    {
        await using var connection = await OpenAsync().ConfigureAwait(false);
        return await ReadStoreIdAsync(connection, null).ConfigureAwait(false);
    }

    /// <summary>
    /// On an empty table or a different id it throws; it never writes an id into the database.
    /// </summary>
    internal async Task RequireIdentityAsync()
    {
        if (identityChecked)
            return;
        string actual = await ReadStoreIdAsync().ConfigureAwait(false);
        if (actual == null || !string.Equals(actual, StoreId, StringComparison.Ordinal))
            throw new PermissionStoreIdentityException("The permissions database does not hold the expected store. Automatic adoption is prohibited.");
        identityChecked = true;
    }

    public async Task<PermissionSnapshot> GetSnapshotAsync(string serverId)
    {
        await RequireIdentityAsync().ConfigureAwait(false);
        await using var connection = await OpenAsync().ConfigureAwait(false);
        // An unregistered server throws rather than answering null.
        return await ReadAsync(connection, null, serverId).ConfigureAwait(false) ?? throw new PermissionServerNotRegisteredException(serverId);
    }

    async Task<PermissionSnapshot> ReadAsync(DbConnection connection, DbTransaction transaction, string serverId)
    {
        // Revision and the policy JSON come from the server's row; no row gives null.
        await using var reader = await Command(connection, transaction, "SELECT Revision, Policy FROM PermissionServers WHERE ServerId = @serverId", ("@serverId", serverId)).ExecuteReaderAsync().ConfigureAwait(false);
        if (!await reader.ReadAsync().ConfigureAwait(false))
            return null;
        // JSON of "null" deserializes to null and is refused as invalid data.
        var snapshot = JsonConvert.DeserializeObject<PermissionSnapshot>(reader.GetString(1)) ?? throw new InvalidDataException("The stored permission policy is invalid.");
        // The row's server id, this store's id and the Revision column overwrite whatever the JSON
        // holds, so the revision comes only from the column.
        snapshot.ServerId = serverId;
        snapshot.StoreId = StoreId;
        snapshot.Revision = reader.GetInt64(0);
        return snapshot;
    }

    public async Task<PermissionSnapshot> RegisterServerAsync(string serverId, string expectedStoreId, PermissionAuditActor actor)
    {
        // Compared before any database access, so registering into the wrong store fails without
        // connecting.
        if (!string.Equals(expectedStoreId, StoreId, StringComparison.Ordinal))
            throw new PermissionStoreIdentityException("The server is being registered in another permissions store.");
        await RequireIdentityAsync().ConfigureAwait(false);
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false);
        var snapshot = await ReadAsync(connection, transaction, serverId).ConfigureAwait(false);
        // Registration is idempotent: a server already present is returned unchanged, with no
        // audit row written.
        if (snapshot == null)
        {
            // A new server starts at revision 1 with an otherwise default policy, and WriteAsync
            // records that row in the audit as well.
            snapshot = new PermissionSnapshot { ServerId = serverId, StoreId = StoreId, Revision = 1 };
            await WriteAsync(connection, transaction, snapshot, actor, "INSERT INTO PermissionServers (ServerId, Revision, Policy) VALUES (@serverId, @revision, @policy)").ConfigureAwait(false);
        }
        await transaction.CommitAsync().ConfigureAwait(false);
        return snapshot;
    }

    public async Task<PermissionSnapshot> SaveAsync(string serverId, PermissionSaveRequest request, PermissionAuditActor actor)
    {
        // A JSON round trip copies the snapshot, so setting its revision leaves the caller's
        // object untouched; a null request or snapshot is refused.
        var snapshot = JsonConvert.DeserializeObject<PermissionSnapshot>(JsonConvert.SerializeObject(request?.Snapshot ?? throw new ArgumentException("A permission policy is required.")));
        if (snapshot.ServerId != serverId || snapshot.StoreId != StoreId)
            throw new ArgumentException("The permission policy belongs to another server or store.");
        // The policy is validated before any connection is opened, so an invalid policy never
        // reaches the database.
        PermissionPolicyValidator.Validate(snapshot);
        await RequireIdentityAsync().ConfigureAwait(false);
        await using var connection = await OpenAsync().ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync().ConfigureAwait(false);
        var current = await ReadAsync(connection, transaction, serverId).ConfigureAwait(false) ?? throw new PermissionServerNotRegisteredException(serverId);
        // Optimistic check: a policy read at revision 4 names 4 and is stored as 5; a second save
        // still naming 4 gets PermissionConcurrencyException with CurrentRevision 5.
        if (current.Revision != request.ExpectedRevision)
            throw new PermissionConcurrencyException(current.Revision);
        snapshot.Revision = current.Revision + 1;
        // The UPDATE repeats the revision condition, so a row changed after the read updates 0
        // rows; the transaction then goes uncommitted, and the audit row written with it rolls
        // back.
        if (await WriteAsync(connection, transaction, snapshot, actor, "UPDATE PermissionServers SET Revision = @revision, Policy = @policy WHERE ServerId = @serverId AND Revision = @expected", ("@expected", current.Revision)).ConfigureAwait(false) != 1)
            throw new PermissionConcurrencyException(current.Revision);
        await transaction.CommitAsync().ConfigureAwait(false);
        return snapshot;
    }

    /// <summary>
    /// Writes the server row and its audit row in one transaction from the same serialized policy,
    /// and returns the row count of the first statement only.
    /// </summary>
    async Task<int> WriteAsync(DbConnection connection, DbTransaction transaction, PermissionSnapshot snapshot, PermissionAuditActor actor, string sql, params (string, object)[] extra)
    {
        string policy = JsonConvert.SerializeObject(snapshot);
        // Extra parameters, such as @expected for an update, follow the three common ones.
        int rows = await Command(connection, transaction, sql, [("@serverId", snapshot.ServerId), ("@revision", snapshot.Revision), ("@policy", policy), .. extra]).ExecuteNonQueryAsync().ConfigureAwait(false);
        // Every write adds a full copy of the policy with its revision, actor and UTC time.
        await Command(connection, transaction, "INSERT INTO PermissionAudit (ServerId, Revision, ActorId, ChangedUtc, Policy) VALUES (@serverId, @revision, @actorId, @changedUtc, @policy)",
            ("@serverId", snapshot.ServerId), ("@revision", snapshot.Revision), ("@actorId", actor?.ActorId ?? string.Empty), ("@changedUtc", DateTime.UtcNow), ("@policy", policy)).ExecuteNonQueryAsync().ConfigureAwait(false);
        return rows;
    }

    public ValueTask DisposeAsync()
    {
        // Connections live for one operation each; a disposed store refuses further use.
        disposed = true;
        // Holds no connection, so there is nothing to release.
        return ValueTask.CompletedTask;
    }
}
