namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// The data providers to support with the database sender function
    /// </summary>
    public enum DataProviders
    {
        /// <summary>
        /// SQL Server, using Microsoft.Data.Sqlclient
        /// </summary>
        SqlClient,
        /// <summary>
        /// Oracle, using Oracle.ManagedDataAccess.Client
        /// </summary>
        OracleClient,
        /// <summary>
        /// OleDb, using System.Data.OleDb
        /// </summary>
        OleDb,
        /// <summary>
        /// Odbc, using System.Data.Odbc
        /// </summary>
        Odbc,
        /// <summary>
        /// Sql Server (Old version)
        /// </summary>
        SqlClientOld,
        /// <summary>
        /// Mysql (now Oracle Corporation)
        /// </summary>
        MySql,
        /// <summary>
        /// PostgreSql
        /// </summary>
        PostgreSql,
        /// <summary>
        /// Sqlite
        /// </summary>
        Sqlite,
        /// <summary>
        /// Settings before version 3; Upgrade turns it into SqlClientOld
        /// </summary>
        Automatic
    }
}
