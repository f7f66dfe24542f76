/*
 * Runs the incoming message text as a SQL command against one of several ADO.NET providers and
 * turns the first row of any result into a CSV response message. SendAndReturnResponse resolves
 * the connection string by substituting variables and then applying an optional named config
 * entry. It then gets a provider-specific connection, command and parameters from the static
 * factories and binds each configured parameter from workflow values. Oracle is handled specially
 * in three places: connection strings lose integrated-security keys, commands bind by name, and
 * parameter names lose a leading colon.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using DravaZo.Execution;

namespace DravaZo.Functions.Senders
{
	public class DatabaseSender : Sender
	{
		public DatabaseSender(): base()
		{
		}

		public virtual IDatabaseSenderSetting Setting
		{
			get
			{
				return (IDatabaseSenderSetting)this.baseSetting;
			}
		}

		protected override void FunctionPrepare(WorkflowInstance workflowInstance)
		{
		}

		protected override void FunctionClosed()
		{
			base.FunctionClosed();
		}

		protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
		{
			SendAndReturnResponse(workflowInstance);
		}

		/// <summary>
		/// Maps the provider enum to a concrete connection after normalizing the string; the
		/// connection is not opened here. OleDb throws when not on Windows, and an unlisted value
		/// throws NotImplementedException.
		/// </summary>
		static public DbConnection GetDbConnection(DataProviders dataProvider, string connectionString)
		{
			connectionString = NormalizeConnectionString(dataProvider, connectionString);

			return dataProvider switch
			{
				DataProviders.SqlClientOld => new SqlConnection(connectionString),
				DataProviders.SqlClient => new Microsoft.Data.SqlClient.SqlConnection(connectionString),
				DataProviders.OracleClient => new OracleConnection(connectionString),
				DataProviders.OleDb => OperatingSystem.IsWindows() ? new System.Data.OleDb.OleDbConnection(connectionString) : throw new Exception("The OleDbConnection data provider is only supported on Windows."),
				DataProviders.Odbc => new OdbcConnection(connectionString),
				DataProviders.MySql => new MySqlConnection(connectionString),
				DataProviders.PostgreSql => new NpgsqlConnection(connectionString),
				DataProviders.Sqlite => new Microsoft.Data.Sqlite.SqliteConnection(connectionString),
				_ => throw new NotImplementedException("Invalid Data Provider " + dataProvider.ToString()),
			};
		}

		/// <summary>
		/// Only OracleClient strings are rewritten; null, blank and other providers' strings come
		/// back unchanged. The Oracle string is parsed and rebuilt without Integrated Security and
		/// Trusted_Connection, so its formatting may differ from the input.
		/// </summary>
		public static string NormalizeConnectionString(DataProviders dataProvider, string connectionString)
		{
			if (string.IsNullOrWhiteSpace(connectionString))
			{
				return connectionString;
			}

			if (dataProvider != DataProviders.OracleClient)
			{
				return connectionString;
			}

			var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			builder.Remove("Integrated Security");
			builder.Remove("Trusted_Connection");
			return builder.ConnectionString;
		}

		/// <summary>
		/// Oracle commands get BindByName so parameters match placeholders by name instead of by
		/// position, which pairs with the colon stripping in NormalizeParameterName.
		/// </summary>
		static public DbCommand GetDbCommand(DataProviders dataProvider)
		{
			return dataProvider switch
			{
				DataProviders.SqlClientOld => new SqlCommand(),
				DataProviders.SqlClient => new Microsoft.Data.SqlClient.SqlCommand(),
				DataProviders.OracleClient => new OracleCommand { BindByName = true },
				DataProviders.OleDb => OperatingSystem.IsWindows() ? new System.Data.OleDb.OleDbCommand() : throw new Exception("The OleDbConnection data provider is only supported on Windows."),
				DataProviders.Odbc => new OdbcCommand(),
				DataProviders.MySql => new MySqlCommand(),
				DataProviders.PostgreSql => new NpgsqlCommand(),
				DataProviders.Sqlite => new Microsoft.Data.Sqlite.SqliteCommand(),
				_ => throw new NotImplementedException("Invalid Data Provider for command" + dataProvider.ToString()),
			};
		}

		static public DbParameter GetDbParameter(DataProviders dataProvider)
		{
			return dataProvider switch
			{
				DataProviders.SqlClientOld => new SqlParameter(),
				DataProviders.SqlClient => new Microsoft.Data.SqlClient.SqlParameter(),
				DataProviders.OracleClient => new OracleParameter(),
				DataProviders.OleDb => OperatingSystem.IsWindows() ? new System.Data.OleDb.OleDbParameter() : throw new Exception("The OleDbConnection data provider is only supported on Windows."),
				DataProviders.Odbc => new OdbcParameter(),
				DataProviders.MySql => new MySqlParameter(),
				DataProviders.PostgreSql => new NpgsqlParameter(),
				DataProviders.Sqlite => new Microsoft.Data.Sqlite.SqliteParameter(),
				_ => throw new NotImplementedException("Invalid Data Provider for command" + dataProvider.ToString()),
			};
		}

		/// <summary>
		/// For Oracle a leading colon is dropped, so ":id" becomes "id". Names for other providers,
		/// and null or empty names, pass through unchanged.
		/// </summary>
		public static string NormalizeParameterName(DataProviders dataProvider, string parameterName)
		{
			if (dataProvider == DataProviders.OracleClient &&
				!string.IsNullOrEmpty(parameterName) &&
				parameterName.StartsWith(":", StringComparison.Ordinal))
			{
				return parameterName.Substring(1);
			}

			return parameterName;
		}

		/// <summary>
		/// Reads the raw value from the workflow according to the parameter's source setting and
		/// direction, then formats it with Variable.ProcessFormat using the parameter's own
		/// settings.
		/// </summary>
		internal static string ResolveParameterValue(WorkflowInstance workflowInstance, DatabaseSettingParameter parameter)
		{
			return Variable.ProcessFormat(TransformerAction.GetTheValue(workflowInstance, parameter.Value, parameter.FromSetting, parameter.FromDirection, null), parameter);
		}

		/// <summary>
		/// Only ArgumentNullException and SocketException are routed to Errored. Every other
		/// failure, including provider and configuration errors, propagates to the caller.
		/// </summary>
		protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
		{
			if (Setting == null)
				throw new NullReferenceException("Send connection setting must be provided,");
			try
			{
				MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));

				// Variables are substituted before the config lookup, so a variable can supply the
				// name used after config=.
				string connectionString = workflowInstance.ProcessVariables(Setting.ConnectionString);
				connectionString = GetConnectionStringFromConfig(connectionString);

				using (DbConnection con = GetDbConnection(Setting.DataProvider, connectionString))
				using (DbCommand com = GetDbCommand(Setting.DataProvider))
				{
					// The message text itself is the SQL; a null message leaves CommandText null.
					com.CommandText = workflowInstance.Message?.Text;
					com.CommandType = CommandType.Text;
					com.Connection = con;

					StringBuilder logMessage = new StringBuilder("Parameters:\r\n");
					if (Setting.Parameters != null)
					{
						foreach (DatabaseSettingParameter param in Setting.Parameters)
						{
							DbParameter dbparam = DatabaseSender.GetDbParameter(Setting.DataProvider);
							dbparam.ParameterName = NormalizeParameterName(Setting.DataProvider, param.Name);
							string dbvalue = DatabaseSender.ResolveParameterValue(workflowInstance, param);

							// Values are always bound as strings, so any conversion to column
							// types happens in the provider.
							dbparam.Value = dbvalue;

							com.Parameters.Add(dbparam);
							logMessage.Append("\r\n" + dbparam.ParameterName + ": \"" + Helpers.TruncateString(dbvalue, 200) + "\"");
						}
					}
					// "Parameters:\r\n" is 13 characters long, so this logs only when at least one
					// parameter line was appended.
					if (logMessage.Length > 13)
						MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message == null ? logMessage.ToString() : workflowInstance.Message.Text + "\r\n\r\n" + logMessage?.ToString(), workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));

					con.Open();
					// With ResponseNotAvailable the command runs only for its effect, and no
					// response message is set.
					if (Setting.ResponseNotAvailable)
					{
						com.ExecuteNonQuery();
						con.Close();
					}
					else
					{
						StringBuilder line = new StringBuilder();
						DbDataReader r;
						try
						{
							using (r = com.ExecuteReader())
							{
								// Only the first row is read. Each field is wrapped in double
								// quotes with inner quotes doubled, byte arrays are written as
								// Base64, and commas separate the fields with none after the last.
								// For example, 5 and He said "hi" become "5","He said ""hi""". A
								// result with no rows yields an empty line.
								if (r.Read())
								{
									for (int i = 0; i < r.FieldCount; i++)
									{
										Type type = r.GetFieldType(i);
										if (typeof(byte[]).IsAssignableFrom(type))
										{
											line.Append($"\"{Convert.ToBase64String((byte[])r.GetValue(i))}\"{(i == r.FieldCount - 1 ? "" : ",")}");
										}
										else
											line.Append($"\"{r.GetValue(i).ToString().Replace("\"", "\"\"")}\"{(i == r.FieldCount - 1 ? "" : ",")}");
									}
								}
								r.Close();
							};
						}
						finally
						{
							// Closes the connection even when reading fails, ahead of the disposal
							// done by the using blocks.
							con.Close();
						}
						MessageLogger.Instance.AddMessage(new MessageEvent(line.ToString(), workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
						((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(line.ToString(), MessageTypes.CSV);
					}
				}
				MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, LogItemStatus.Completed));
			}
			catch (ArgumentNullException xe)
			{
				Errored(workflowInstance, xe);
			}
			catch (SocketException e)
			{
				Errored(workflowInstance, e);
			}
		}

		/// <summary>
		/// A value starting with config=, in any letter case, is replaced by the named entry from
		/// the application's connectionStrings section, so "Config=Main" looks up "Main". Any other
		/// value is returned as is. A missing entry throws with guidance on where to add it.
		/// </summary>
		public static string GetConnectionStringFromConfig(string connectionString)
		{
			if (connectionString.StartsWith("config=", StringComparison.InvariantCultureIgnoreCase))
			{
				string connName = connectionString.Substring("config=".Length);
				if (ConfigurationManager.ConnectionStrings == null)
					throw new Exception("The connection string is specifying it should be obtained from the app.config, however, the app's config settings do not contain any ConnectionStrings. <configuration><connectionStrings><add...>.  Make sure you are adding the connection strings to the correct application that is running the workflow.  If using Integration Host it should be the server component.");
				if (ConfigurationManager.ConnectionStrings[connName] == null)
					throw new Exception($"The connection string is specifying it should be obtained from the app.config with the connectionString named '{connName}', however, it cannot be found. <configuration><connectionStrings><add name=\"{connName}\">.  Make sure you are adding the connection strings to the correct application that is running the workflow.  If using Integration Host it should be the server component's config.");
				connectionString = ConfigurationManager.ConnectionStrings[connName].ConnectionString;
			}
			return connectionString;
		}

		/// <summary>
		/// Builds SqlClientOld and SqlClient connections, commands and parameters without opening
		/// anything and reports their type names. Success is reported only when the two connections
		/// come from System.Data.SqlClient and Microsoft.Data.SqlClient respectively. Any exception
		/// is written into the report instead of being thrown.
		/// </summary>
		public static string VerifySqlClientMigration()
		{
			var result = new StringBuilder();
			result.AppendLine("SQL Client Migration Verification Results:");
			result.AppendLine("==========================================");

			try
			{
				// Test legacy compatibility
				var legacyConnection = GetDbConnection(DataProviders.SqlClientOld, "Server=.;Database=tempdb;");
				result.AppendLine($"Legacy SqlClientOld creates: {legacyConnection.GetType().FullName}");

				// Test new default provider
				var newConnection = GetDbConnection(DataProviders.SqlClient, "Server=.;Database=tempdb;");
				result.AppendLine($"New SqlClient creates: {newConnection.GetType().FullName}");

				// Test command creation
				var legacyCommand = GetDbCommand(DataProviders.SqlClientOld);
				result.AppendLine($"Legacy SqlClientOld command: {legacyCommand.GetType().FullName}");

				var newCommand = GetDbCommand(DataProviders.SqlClient);
				result.AppendLine($"New SqlClient command: {newCommand.GetType().FullName}");

				// Test parameter creation
				var legacyParameter = GetDbParameter(DataProviders.SqlClientOld);
				result.AppendLine($"Legacy SqlClientOld parameter: {legacyParameter.GetType().FullName}");

				var newParameter = GetDbParameter(DataProviders.SqlClient);
				result.AppendLine($"New SqlClient parameter: {newParameter.GetType().FullName}");

				// Verify types match expected namespaces  
				bool legacyIsCorrect = legacyConnection.GetType().Namespace == "System.Data.SqlClient";
				bool newIsCorrect = newConnection.GetType().Namespace == "Microsoft.Data.SqlClient";

				result.AppendLine();
				result.AppendLine($"Legacy provider correct: {legacyIsCorrect}");
				result.AppendLine($"New provider correct: {newIsCorrect}");
				result.AppendLine($"Migration implementation: {(legacyIsCorrect && newIsCorrect ? "SUCCESS" : "NEEDS REVIEW")}");
			}
			catch (Exception ex)
			{
				result.AppendLine($"Error during verification: {ex.Message}");
			}

			return result.ToString();
		}
	}
}
