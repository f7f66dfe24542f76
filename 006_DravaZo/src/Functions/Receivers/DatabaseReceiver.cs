/*
 * Polls a database with a configured query and turns each result row into a message that is handed
 * to the workflow one row per call. GetRecords runs the query, with the query text and parameters
 * resolved against the workflow instance, and appends each row to Records as a line of quoted,
 * comma-separated values. FunctionGetNext takes the record at currentLocation, raises
 * MessageReceived, removes the record, and can then run UpdateRecord to execute a post-processing
 * statement for it. In end-after-processing mode the query runs once in FunctionPrepare and the
 * receiver finishes once Records is empty. Otherwise a new query runs whenever the list is drained
 * and nextSendTime has passed, so the polling interval sets the gap between polls.
 */
using DravaZo.Execution;
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.GlobalVariables;
using DravaZo.MessageLog;
using IntegrationHost.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Threading;

namespace DravaZo.Functions.Receivers
{

	public class DatabaseReceiver : Receiver
	{
		public DatabaseReceiver() { }

		public IDatabaseReceiverSetting Setting => (IDatabaseReceiverSetting)baseSetting;

		/// <summary>
		/// Index into Records of the next row to emit; it is reset to 0 in FunctionPrepare and
		/// again whenever the list is exhausted.
		/// </summary>
		private int currentLocation = 0;
		/// <summary>
		/// Starts at construction time, so in continuous mode the first empty FunctionGetNext call
		/// polls at once instead of waiting a full interval.
		/// </summary>
		private DateTime nextSendTime = DateTime.Now;


		#region Functions

		protected override void FunctionPrepare(WorkflowInstance workflowInstance)
		{
            currentLocation = 0;
            // A fresh list is needed so rows from an earlier run are not emitted again, and
            // FunctionGetNext reads Records.Count before any poll has run.
            Records = new List<string>();

            // Only end-after-processing mode loads rows here; continuous mode leaves the list
            // empty so its first FunctionGetNext call triggers the poll.
            if (Setting.EndAfterProcessing)
            {
				GetRecords(workflowInstance);
            }
		}

		protected override void FunctionClosed()
		{
			base.FunctionClosed();
		}

		public List<string> Records { get; set; }

		private void GetRecords(WorkflowInstance workflowInstance)
		{			
			// Global variable placeholders are substituted first, and the result is then passed to
			// GetConnectionStringFromConfig.
			string connectionString = DatabaseSender.GetConnectionStringFromConfig(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.ConnectionString));

			using (DbConnection cnn = DatabaseSender.GetDbConnection(Setting.DataProvider, connectionString))
			{
				using (DbCommand cmd = DatabaseSender.GetDbCommand(Setting.DataProvider))
				{
					// The query text itself is resolved through GetTheValue, so it can carry
					// values taken from the current workflow instance.
					string query = TransformerAction.GetTheValue(workflowInstance, Setting.SqlQuery, Setting.Id, MessageSourceDirection.variable);
					cmd.CommandText = query;

					cmd.CommandType = CommandType.Text;
					cmd.Connection = cnn;

					StringBuilder paramsMessage = new StringBuilder("Parameters:\r\n");

					if (Setting.Parameters != null)
					{

						foreach (DatabaseSettingParameter parameter in Setting.Parameters)
						{
							DbParameter dbParameter = DatabaseSender.GetDbParameter(Setting.DataProvider);

							dbParameter.ParameterName = DatabaseSender.NormalizeParameterName(Setting.DataProvider, parameter.Name);

							string value = TransformerAction.GetTheValue(workflowInstance, parameter.Value, parameter.FromSetting, parameter.FromDirection);
							// Each value is resolved from its configured source, formatted by the
							// parameter's own settings, and bound as a string.
							value = Variable.ProcessFormat(value, parameter);

							dbParameter.Value = value;
							cmd.Parameters.Add(dbParameter);
							// Only the log text is cut to 200 characters; the bound parameter
							// keeps the full value.
							paramsMessage.Append($"\r\n{dbParameter.ParameterName}: \"{Helpers.TruncateString(value, 200)}\"");
						}
					}

					// "Parameters:\r\n" is 13 characters long, so a greater length means at least
					// one parameter line was appended.
					if (paramsMessage.Length > 13)
					{
						Log.Instance.Debug($"Polled Database with {query}\r\n\r\n{paramsMessage}");
					}
					else
					{
						Log.Instance.Debug($"Polled Database with {query}");
					}

					cnn.Open();								

						using (DbDataReader dataReader = cmd.ExecuteReader())
						{
							while (dataReader.Read())
							{
								StringBuilder sb = new StringBuilder();
							for (int i = 0; i < dataReader.FieldCount; i++)
							{
								var dbType = dataReader.GetFieldType(i);

								// Non-null binary columns are written as Base64; a null binary
								// column falls through to the else branch, where DBNull prints as
								// an empty quoted field.
								if (typeof(byte[]).IsAssignableFrom(dbType) && !dataReader.IsDBNull(i))
								{
									sb.Append($"\"{Convert.ToBase64String((byte[])dataReader.GetValue(i))}\"{(i == dataReader.FieldCount - 1 ? "" : ",")}");
								}
								else
								{
									// Embedded double quotes are doubled, CSV style, and a comma
									// follows every field except the last; a row (1, He said "hi")
									// becomes "1","He said ""hi""".
									sb.Append($"\"{dataReader.GetValue(i).ToString().Replace("\"", "\"\"")}\"{(i == dataReader.FieldCount - 1 ? "" : ",")}");
								}
							}
								// Each row becomes one string in Records, and FunctionGetNext
								// later turns that string into one message.
								Records.Add(sb.ToString());
							}
							dataReader.Close();
						}

						cnn.Close();					
				}
			}		
		}

		/// <summary>
		/// Logs the raw post-execution query, runs any configured transformers, then resolves and
		/// binds the statement the same way GetRecords does, but executes it with ExecuteNonQuery
		/// and logs completion.
		/// </summary>
		private void UpdateRecord(WorkflowInstance workflowInstance)
		{
			MessageLogger.Instance.AddMessage(new MessageEvent(Setting.PostExecutionSqlQuery, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));

			// Transformers run before the query and its parameters are resolved, so values they
			// produce can feed the post-processing statement.
			if (Setting.Transformers != Guid.Empty && Setting.TransformersNotAvailable == false)
			{
				Manager.ProcessTransformers(Setting.Transformers, workflowInstance);
			}

			string connectionString = DatabaseSender.GetConnectionStringFromConfig(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.ConnectionString));

			using (DbConnection cnn = DatabaseSender.GetDbConnection(Setting.DataProvider, connectionString))
			{
				using (DbCommand cmd = DatabaseSender.GetDbCommand(Setting.DataProvider))
				{
					string query = TransformerAction.GetTheValue(workflowInstance, Setting.PostExecutionSqlQuery, Setting.Id, MessageSourceDirection.variable);
					cmd.CommandText = query;

					cmd.CommandType = CommandType.Text;
					cmd.Connection = cnn;

					StringBuilder paramsMessage = new StringBuilder("Parameters:\r\n");

					if (Setting.PostExecutionParameters != null)
					{
						foreach (DatabaseSettingParameter parameter in Setting.PostExecutionParameters)
						{
							DbParameter dbParameter = DatabaseSender.GetDbParameter(Setting.DataProvider);

							dbParameter.ParameterName = DatabaseSender.NormalizeParameterName(Setting.DataProvider, parameter.Name);


							string value = TransformerAction.GetTheValue(workflowInstance, parameter.Value, parameter.FromSetting, parameter.FromDirection);
							value = Variable.ProcessFormat(value, parameter);

							dbParameter.Value = value;
							cmd.Parameters.Add(dbParameter);
							paramsMessage.Append($"\r\n{dbParameter.ParameterName}: \"{Helpers.TruncateString(value, 200)}\"");
						}
					}

					if (paramsMessage.Length > 13)
					{
						MessageLogger.Instance.AddMessage(new MessageEvent($"{query}\r\n\r\n{paramsMessage}", workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
						Log.Instance.Debug($"Polled Database with {query}\r\n\r\n{paramsMessage}");
					}
					else
					{
						Log.Instance.Debug($"Polled Database with {query}");
					}

					cnn.Open();
					cmd.ExecuteNonQuery();
					cnn.Close();
					MessageLogger.Instance.AddMessage(new MessageEvent($"{query}\r\n\r\n{paramsMessage}", workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Response));
				}
			}

		}

		public override event MessageReceivedEventHandler MessageReceived;

		/// <summary>
		/// Pending stays false when a record is emitted and is set true only when the call emits
		/// nothing and polling continues.
		/// </summary>
		protected override void FunctionGetNext(WorkflowInstance workflowInstance)
		{
			Pending = false;

			if (Records.Count > currentLocation)
			{
				workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(Records[currentLocation].ToString(), Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);

				MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
				WorkflowRuntimeExecutionRequest executionRequest;
				bool completeTraceAfterDisposition;
				WorkflowExecutionTraceContext? executionTraceContext = BeginReceiverExecutionTrace(workflowInstance, out executionRequest, out completeTraceAfterDisposition);

				try
				{
					if (executionTraceContext is null)
					{
						MessageReceived?.Invoke(this, ref workflowInstance);
					}
					else
					{
						InvokeMessageReceived(MessageReceived, ref workflowInstance, executionTraceContext, executionRequest);
					}

					// This runs only after the handlers return, so an exception thrown by a
					// handler leaves the record in the list.
					Records.RemoveAt(currentLocation);

					// The post-processing statement runs only for workflows that did not error; a
					// failure is written to the trace and then rethrown.
					if (Setting.ExecutePostProcessQuery == true && workflowInstance.HasErrored == false)
					{
						executionTraceContext?.Record(
							WorkflowExecutionTraceLevel.Information,
							executionRequest,
							workflowInstance,
							"receiver.disposition.requested",
							"requested",
							"database.post-process");

						try
						{
							UpdateRecord(workflowInstance);

							executionTraceContext?.Record(
								WorkflowExecutionTraceLevel.Information,
								executionRequest,
								workflowInstance,
								"receiver.disposition.completed",
								"completed",
								"database.post-process");
						}
						catch (Exception exception)
						{
							executionTraceContext?.Record(
								WorkflowExecutionTraceLevel.Information,
								executionRequest,
								workflowInstance,
								"receiver.disposition.failed",
								"failed",
								exception.Message);
							throw;
						}
					}
				}
				finally
				{
					// Runs on success and on failure, so the trace opened for this record is
					// always completed.
					CompleteReceiverExecutionTrace(executionTraceContext, executionRequest, workflowInstance, completeTraceAfterDisposition);
				}

				// Once the list is drained, end-after-processing mode finishes, and the next poll
				// is scheduled one polling interval after the last record was handled.
				if (Records.Count <= currentLocation)
				{
					currentLocation = 0;

					if (Records.Count == 0 && Setting.EndAfterProcessing == true)
					{
						Finished = true;
					}

					nextSendTime = DateTime.Now + Setting.PollingInterval;

				}
			}
			else
			{
				// Reached when the list is empty on entry, for example when the single query in
				// end-after-processing mode returned no rows.
				if (Setting.EndAfterProcessing == true)
				{
					MessageLogger.Instance.AddMessage(new MessageEvent($"The query executed, but there were not results.", workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));

					Finished = true;
				}
				else
				{
					// In continuous mode a due poll only refills Records; the rows are emitted on
					// later calls, which is why Pending is set true here.
					if (nextSendTime <= DateTime.Now)
					{
						GetRecords(workflowInstance);
						nextSendTime = DateTime.Now + Setting.PollingInterval;
						Pending = true;
					}
					else
					{
						// The short sleep keeps the caller's repeated calls from spinning at full
						// speed while it waits for the next poll.
						Thread.Sleep(10);
						Pending = true;
					}
				}
			}
		}

		protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
		{
			base.FunctionAllFunctionsSucceded(workflowInstance);
		}
		protected override void FunctionRollBack(WorkflowInstance workflowInstance)
		{
			base.FunctionRollBack(workflowInstance);
		}

		#endregion
	}
}
