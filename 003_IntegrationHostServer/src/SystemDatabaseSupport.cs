/*
 * The System Database (SQL Server) as the host checks it: the states of its notice, the
 * connection policy (encrypted connections only; the legacy driver must say Encrypt=True), the
 * driver a connection string is for, and the installed version. Version 4 is the one this
 * application uses; it adds the permission store tables to the earlier log database.
 */
using System.Data;
using System.Data.Common;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;

namespace IntegrationHost.Server;

internal enum SystemDatabaseNoticeState
{
    NotConfigured,
    Current,
    Outdated,
    Newer,
    Missing,
    AccessDenied,
    InvalidConfiguration,
    Unavailable
}

internal static class SystemDatabaseConnectionPolicy
{
    /// <summary>The driver for a System Database connection: the one the settings choose, else the one the connection string is written for.</summary>
    internal static DataProviders SelectProvider(string connectionString, bool useNewSqlClient, bool useOldSqlClient)
        => useNewSqlClient ? DataProviders.SqlClient : useOldSqlClient ? DataProviders.SqlClientOld : MessageLogger.DetectSqlClientVersion(connectionString);

    /// <summary>Refuses (ArgumentException) a connection the System Database may not use; changes nothing.</summary>
    internal static void Validate(string connectionString, DataProviders provider)
    {
        if (provider is not (DataProviders.SqlClient or DataProviders.SqlClientOld))
            throw new ArgumentException("The System Database is a SQL Server database; select a SQL Server driver.");
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        string? encrypt = builder.TryGetValue("Encrypt", out object? value) ? Convert.ToString(value)?.Trim() : null;
        if (encrypt != null && (encrypt.Equals("False", StringComparison.OrdinalIgnoreCase) || encrypt.Equals("Optional", StringComparison.OrdinalIgnoreCase) || encrypt.Equals("No", StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("System Database permissions require encrypted SQL connections. Encrypt=False or Encrypt=Optional is not supported. Set Encrypt=True, Encrypt=Mandatory or Encrypt=Strict explicitly; no connection settings were changed.");
        if (encrypt is null && provider == DataProviders.SqlClientOld)
            throw new ArgumentException("The selected legacy SQL driver defaults to optional encryption when Encrypt is omitted. System Database permissions require encryption. Add Encrypt=True explicitly or select the existing modern SQL driver setting; no connection settings were changed.");
    }
}

internal static class SystemDatabasePermissionsUpgrade
{
    internal const int CurrentVersion = 4;
    private static readonly string[] PermissionTables = ["dbo.PermissionStoreIdentity", "dbo.PermissionServers", "dbo.PermissionAudit"];

    /// <summary>The installed version, 0 when the database has none; a version newer than this application throws.</summary>
    internal static int ReadInstalledVersion(DbConnection connection, DbTransaction? transaction)
    {
        if (Scalar(connection, transaction, "SELECT OBJECT_ID(N'dbo.DataBaseVersionGet', N'P')") is null or DBNull) return 0;
        using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "dbo.DataBaseVersionGet";
        command.CommandType = CommandType.StoredProcedure;
        command.CommandTimeout = 5;
        object? value = command.ExecuteScalar();
        if (value is null or DBNull || !int.TryParse(Convert.ToString(value), out int version))
            throw new InvalidOperationException("The System Database version procedure returned no version; its installation is incomplete.");
        if (version > CurrentVersion) throw new InvalidOperationException($"The System Database version {version} is newer than this application (version {CurrentVersion}).");
        return version;
    }

    /// <summary>Throws when a current-version database lacks any of the permission store tables.</summary>
    internal static void ValidateCurrent(DbConnection connection)
    {
        string[] missing = [.. PermissionTables.Where(table => Scalar(connection, null, "SELECT OBJECT_ID(@name, N'U')", table) is null or DBNull)];
        if (missing.Length > 0) throw new InvalidOperationException("The System Database is incomplete: " + string.Join(", ", missing) + " missing.");
    }

    private static object? Scalar(DbConnection connection, DbTransaction? transaction, string sql, string? name = null)
    {
        using DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.CommandTimeout = 5;
        if (name != null)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = "@name";
            parameter.Value = name;
            command.Parameters.Add(parameter);
        }
        return command.ExecuteScalar();
    }
}
