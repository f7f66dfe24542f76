/*
 * Resolves the names used in workflow templates and code to text, and stores the values workflow
 * logic writes back. GetVariable tries the cases in a fixed order: a message bound to an activity
 * by its GUID, then built-in system values, then the runtime functions COUNTER, RAND, RECENTDATE
 * and UPCOMINGDATE, then data table reads, then global variables, and last the instance's own
 * Variables dictionary. The first case that matches gives the result. A null result means the name
 * was not found. SetVariable writes through to global variables outside a trace and always writes
 * to the local dictionary. The trace policy on WorkflowInstance decides which production stores
 * either path may touch.
 */
using DravaZo.BaseTypes;
using DravaZo.DataTables;
using DravaZo.Execution;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.GlobalVariables;
using DravaZo.Integrations;
using DravaZo.Integrations.MessageTypeOptions;
using DravaZo.LookupTables;
using IntegrationHost.Types;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo
{
	public partial class WorkflowInstance
	{
		/// <summary>
		/// Returns null when no case matches, and ProcessVariables then leaves the original ${...}
		/// placeholder in place. Built-in control-character names return raw text without passing
		/// through ProcessValue.
		/// </summary>
		public string GetVariable(string variableName)
		{
			CheckTraceExecution();
			Variable variable = Variable.GetVariable(variableName);
			// Every comparison below is against an upper-case literal, so lower or mixed-case
			// names such as "uuid" still match.
			variable.Name = variable.Name.ToUpper();

			if (variable.IsActivityBinding)
			{
				Guid Id = Guid.Empty;
				// A binding name starts with a GUID in its 36-character form, followed by the
				// direction text.
				if (Guid.TryParse(variableName.Substring(0, Guid.Empty.ToString().Length), out Id))
				{
					// With a remainder such as "inbound:Format", only the text before the first
					// colon ("inbound") is taken as the direction.
					string variableType = variableName.Substring(Guid.Empty.ToString().Length).Trim();
					if (variableType.Contains(":"))
					{
						variableType = variableType.Substring(0, variableType.IndexOf(":", StringComparison.Ordinal));
					}

					var messageSourceDirection = MessageSourceDirection.variable;

					// The direction is parsed without regard to case, and the return value is not
					// checked.
					Enum.TryParse(variableType, true, out messageSourceDirection);

					// GetMessage goes through GetActivityInstance, which throws ArgumentException
					// when no activity has this GUID, so an unknown binding raises an error
					// instead of returning null.
					var message = GetMessage(Id, messageSourceDirection);
					if (message != null)
					{
						// DICOM messages are rendered through GetDicomText instead of their Text
						// property.
						if (message is DicomMessage)
						{
							return Variable.EncodeValue(((DicomMessage)message).GetDicomText(), variable);
						}
						else
						{
							return Variable.EncodeValue(message.Text, variable);
						}
					}
				}
			}
			else
			{
				//System Variables
				if (variable.Name == "CURRENTDATETIME")
				{
					return variable.ProcessValue(DateTime.Now, "yyyyMMddHHmmss");
				}
				else if (variable.Name == "RECEIVEDDATE")
				{
					return variable.ProcessValue(receivedDate, "yyyyMMddHHmmss");
				}
				else if (variable.Name == "WORKFLOWERROR")
				{
					return variable.ProcessValue(HasErrored.ToString());
				}
				else if (variable.Name == "WORKFLOWERRORMESSAGE")
				{
					if (HasErrored)
					{
						return variable.ProcessValue(ErrorMessage);
					}
					// With no error recorded, the result is an empty string rather than null, so
					// the placeholder is replaced by nothing instead of being left in place.
					return "";
				}
				else if (variable.Name == "WORKFLOWINSTANCEID")
				{
					return variable.ProcessValue(InstanceId);
				}
				else if (variable.Name == "MESSAGEID")
				{
					// Resolves to the same InstanceId as WORKFLOWINSTANCEID.
					return variable.ProcessValue(InstanceId);
				}
				else if (variable.Name == "ServerRole".ToUpperInvariant())
				{
					// Reading Server throws WorkflowTracePolicyException inside a simulation-only
					// trace.
					return variable.ProcessValue(Server.Role.ToString());
				}
				else if (variable.Name == "MLLPSTART")
				{
					// MLLP framing characters: vertical tab starts a block, and file separator
					// plus carriage return end it.
					return $"{(char)0x0B}";
				}
				else if (variable.Name == "MLLPEND")
				{
					return $"{(char)0x1C}{(char)0x0D}";
				}
				else if (variable.Name == "CR")
				{
					return $"{(char)0x0D}";
				}
				else if (variable.Name == "LF")
				{
					return $"{(char)0x0A}";
				}
				else if (variable.Name == "UUID")
				{
					// A new GUID is made on each lookup, so two ${UUID} placeholders in one
					// template get different values.
					return Guid.NewGuid().ToString();
				}
				else if (TryParseVariableFunction(variable.Name, "COUNTER", out string counterArgument))
				{
					if (!TryGetCounterStartValue(counterArgument, out long counterStartValue))
					{
						// An unparseable start value returns null, which leaves the placeholder
						// unresolved.
						return null;
					}

					return variable.ProcessValue(GetNextRuntimeCounterValue(counterStartValue));
				}
				else if (TryParseVariableFunction(variable.Name, "RAND", out string randomArgument))
				{
					// RAND needs two integers, and both bounds are inclusive, so RAND(1,6) yields
					// 1 to 6.
					if (!TryParseRandomRange(randomArgument, out int minimumValue, out int maximumValue))
					{
						return null;
					}

					return variable.ProcessValue(GetRuntimeRandomValue(minimumValue, maximumValue));
				}
				else if (TryParseVariableFunction(variable.Name, "RECENTDATE", out string recentDateArgument))
				{
					// RECENTDATE(3 days) picks a random moment between three days ago and now.
					// UPCOMINGDATE below picks between now and the offset ahead.
					if (!TryGetRuntimeDateRange(DateTime.Now, recentDateArgument, false, out DateTime rangeStart, out DateTime rangeEnd))
					{
						return null;
					}

					return variable.ProcessValue(GetRuntimeRandomDateTime(rangeStart, rangeEnd), "yyyyMMddHHmmss");
				}
				else if (TryParseVariableFunction(variable.Name, "UPCOMINGDATE", out string upcomingDateArgument))
				{
					if (!TryGetRuntimeDateRange(DateTime.Now, upcomingDateArgument, true, out DateTime rangeStart, out DateTime rangeEnd))
					{
						return null;
					}

					return variable.ProcessValue(GetRuntimeRandomDateTime(rangeStart, rangeEnd), "yyyyMMddHHmmss");
				}
				else if (variable.Name == "DATATABLE" && variable.Format.Length > 1)
				{
					string dataTableName = null;
					string fieldName = null;

					int periodIndex = variable.Format.IndexOf('.');
					if (periodIndex != -1) // this has the form DATATABLE($"TableName.FieldName")
					{
						dataTableName = variable.Format.Substring(0, periodIndex);
						fieldName = variable.Format.Substring(periodIndex + 1);
					}
					else // this has the form DATATABLE($"TableName")
					{
						dataTableName = variable.Format;
					}

					// A trailing '>' moves the table to its next row before reading, and '?' moves
					// to a random row. For example, "Patients>.Name" advances Patients and then
					// reads Name.
					if (dataTableName.EndsWith(">"))
					{
						dataTableName = dataTableName.Substring(0, dataTableName.Length - 1);
						DataTableMoveToNextRow(dataTableName);
					}
					else if (dataTableName.EndsWith("?"))
					{
						dataTableName = dataTableName.Substring(0, dataTableName.Length - 1);
						DataTableMoveToRandomRow(dataTableName);
					}

					if (fieldName == null)
					{
						return this.DataTableGetValue(dataTableName);
					}
					else //This has either the form DATATABLE($"TableName.FieldName") or DATATABLE($"TableName.FieldName:Format")
					{
						int colonIndex = fieldName.IndexOf(':');
						if (colonIndex == -1)
						{
							return this.DataTableGetValue(dataTableName, fieldName);
						}
						else
						{
							string valueFormat = fieldName.Substring(colonIndex + 1);
							fieldName = fieldName.Substring(0, colonIndex);

							// The text after the colon replaces the variable's format, so
							// ProcessValue applies it to the field value instead of the whole
							// table reference.
							variable.Format = valueFormat;
							return variable.ProcessValue(this.DataTableGetValue(dataTableName, fieldName));
						}
					}
				}
				else if (!IsSimulationOnlyTrace && GlobalVariables.GlobalVariables.Instance.IsGlobalVariable(variable.Name))
				{
					return variable.ProcessValue(GlobalVariables.GlobalVariables.Instance.GetValue(variable.Name));
				}
				else if (Variables.ContainsKey(variable.Name))
				{
					return variable.ProcessValue(Variables[variable.Name]);
				}
				else
				{
					return null;
				}
			}

			// Reached only for activity bindings whose GUID fails to parse or whose activity has
			// no message.
			return null;
		}

		/// <summary>
		/// A bare name ("COUNTER") matches with an empty argument. "COUNTER( 5 )" matches with
		/// argument "5". Anything else, including a missing closing parenthesis, does not match.
		/// </summary>
		private static bool TryParseVariableFunction(string variableName, string functionName, out string argument)
		{
			argument = string.Empty;
			if (string.IsNullOrWhiteSpace(variableName))
			{
				return false;
			}

			string normalized = variableName.Trim();
			if (string.Equals(normalized, functionName, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			string prefix = functionName + "(";
			if (!normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !normalized.EndsWith(")", StringComparison.Ordinal))
			{
				return false;
			}

			argument = normalized.Substring(prefix.Length, normalized.Length - prefix.Length - 1).Trim();
			return true;
		}

		/// <summary>
		/// An empty argument starts the counter at 1. Non-integer text fails.
		/// </summary>
		private static bool TryGetCounterStartValue(string argument, out long startValue)
		{
			startValue = 1L;
			if (string.IsNullOrWhiteSpace(argument))
			{
				return true;
			}

			return long.TryParse(argument.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out startValue);
		}

		/// <summary>
		/// Returns the stored value and saves the value plus one, so COUNTER(5) gives 5, then 6,
		/// then 7. The key combines the root function Id and the start value, so each start value
		/// has its own sequence shared by every instance of the workflow. A simulation-only trace
		/// uses its private traceCounters, so production counters never advance. The lock makes the
		/// read and increment atomic across concurrent instances.
		/// </summary>
		private long GetNextRuntimeCounterValue(long startValue)
		{
			string counterKey = GetRuntimeCounterKey(startValue);
			// When the shared dictionary is missing, SystemSettings is asked to set it up before
			// it is used.
			var counters = IsSimulationOnlyTrace ? traceCounters : SystemSettings.Instance.WorkflowVariableCounterDictionary;
			if (counters == null)
			{
				SystemSettings.Instance.SetWorkflowVariableCounterDictionary(null);
				counters = SystemSettings.Instance.WorkflowVariableCounterDictionary;
			}
			lock (counters)
			{
				if (!counters.TryGetValue(counterKey, out long currentValue))
				{
					currentValue = startValue;
				}

				counters[counterKey] = currentValue + 1L;
				return currentValue;
			}
		}

		private string GetRuntimeCounterKey(long startValue)
		{
			return $"{Id:N}:Counter({startValue.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
		}

		/// <summary>
		/// Needs exactly two comma-separated integers. A reversed pair such as "9,3" is swapped to
		/// the range 3 to 9.
		/// </summary>
		private static bool TryParseRandomRange(string argument, out int minimumValue, out int maximumValue)
		{
			minimumValue = 0;
			maximumValue = 0;

			if (string.IsNullOrWhiteSpace(argument))
			{
				return false;
			}

			string[] parts = argument.Split(',');
			if (parts.Length != 2
				|| !int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out minimumValue)
				|| !int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out maximumValue))
			{
				return false;
			}

			if (minimumValue > maximumValue)
			{
				int swap = minimumValue;
				minimumValue = maximumValue;
				maximumValue = swap;
			}

			return true;
		}

		/// <summary>
		/// The range is computed as a long, so a full int range cannot overflow. For 1 to 6, the
		/// range is 6, and floor(NextDouble() * 6) gives 0 to 5, so the result is 1 to 6. The
		/// shared Random is locked because instances may call it at the same time.
		/// </summary>
		private static int GetRuntimeRandomValue(int minimumValue, int maximumValue)
		{
			long range = (long)maximumValue - minimumValue + 1L;
			if (range <= 1L)
			{
				return minimumValue;
			}

			lock (RuntimeRandomSync)
			{
				return minimumValue + (int)Math.Floor(RuntimeRandom.NextDouble() * range);
			}
		}

		/// <summary>
		/// AddYears, AddMonths and AddDays throw ArgumentOutOfRangeException when the offset leaves
		/// the DateTime range, and that case is reported as failure. A zero length gives start
		/// equal to end.
		/// </summary>
		private static bool TryGetRuntimeDateRange(DateTime currentDateTime, string argument, bool isUpcoming, out DateTime start, out DateTime end)
		{
			start = currentDateTime;
			end = currentDateTime;

			if (!TryParseRuntimeDateOffset(argument, out int length, out RuntimeDateOffsetUnit unit))
			{
				return false;
			}

			DateTime directionalDate;
			try
			{
				int direction = isUpcoming ? 1 : -1;
				switch (unit)
				{
					case RuntimeDateOffsetUnit.Year:
						directionalDate = currentDateTime.AddYears(length * direction);
						break;
					case RuntimeDateOffsetUnit.Month:
						directionalDate = currentDateTime.AddMonths(length * direction);
						break;
					case RuntimeDateOffsetUnit.Day:
						directionalDate = currentDateTime.AddDays(length * direction);
						break;
					default:
						return false;
				}
			}
			catch (ArgumentOutOfRangeException)
			{
				return false;
			}

			if (isUpcoming)
			{
				start = currentDateTime;
				end = directionalDate;
			}
			else
			{
				start = directionalDate;
				end = currentDateTime;
			}

			if (start > end)
			{
				DateTime swap = start;
				start = end;
				end = swap;
			}

			return true;
		}

		/// <summary>
		/// The number must be leading digits only, so signs and decimals fail, and a unit must
		/// follow. One trailing 's' is dropped, so "3 days", "3day" and "3DAYS" all parse, while
		/// "12" alone or "3s" fail. Digit runs too large for int fail in TryParse.
		/// </summary>
		private static bool TryParseRuntimeDateOffset(string argument, out int length, out RuntimeDateOffsetUnit unit)
		{
			length = 0;
			unit = RuntimeDateOffsetUnit.Day;
			if (string.IsNullOrWhiteSpace(argument))
			{
				return false;
			}

			string normalized = argument.Trim();
			int numberLength = 0;
			while (numberLength < normalized.Length && char.IsDigit(normalized[numberLength]))
			{
				numberLength++;
			}

			if (numberLength == 0
				|| numberLength >= normalized.Length
				|| !int.TryParse(normalized.Substring(0, numberLength), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out length)
				|| length < 0)
			{
				return false;
			}

			string unitText = normalized.Substring(numberLength).Trim();
			if (unitText.EndsWith("s", StringComparison.OrdinalIgnoreCase))
			{
				unitText = unitText.Substring(0, unitText.Length - 1);
			}

			switch (unitText.ToUpperInvariant())
			{
				case "YEAR":
					unit = RuntimeDateOffsetUnit.Year;
					return true;
				case "MONTH":
					unit = RuntimeDateOffsetUnit.Month;
					return true;
				case "DAY":
					unit = RuntimeDateOffsetUnit.Day;
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Picks a uniform tick in [start, end) and keeps start's DateTimeKind.
		/// </summary>
		private static DateTime GetRuntimeRandomDateTime(DateTime start, DateTime end)
		{
			if (start >= end)
			{
				return start;
			}

			long range = end.Ticks - start.Ticks;
			lock (RuntimeRandomSync)
			{
				return new DateTime(start.Ticks + (long)Math.Floor(RuntimeRandom.NextDouble() * range), start.Kind);
			}
		}

		/// <summary>
		/// WORKFLOWERROR is never stored in Variables. Any value other than a parsable "true",
		/// including null, clears HasErrored and leaves ErrorMessage as it was. During any trace,
		/// globals are not written, but the local dictionary still is.
		/// </summary>
		public void SetVariable(string variableName, string value)
		{
			CheckTraceExecution();
			// The value's length is checked against the trace policy's text limit before anything
			// is stored.
			WorkflowTraceRuntimePolicyContext.CheckTextLength(value?.Length ?? 0);
			string variableID = variableName.ToUpper();

			if (variableID == "ServerRole".ToUpperInvariant())
			{
				//The server role is managed by the environment, it cannot be changed from the workflow logic.
				return;
			}
			else if (variableID == "WORKFLOWERROR")
			{
				bool.TryParse(value?.Trim(), out bool hasError);
				if (hasError && !IsSimulationOnlyTrace)
				{
					MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent("WorkflowError variable set to true by workflow logic.",
						this,
						CurrentActivityInstance.Id,
						MessageLog.LogItemStatus.Errored,
						MessageLog.LogItemDataType.Error));
				}
				HasErrored = hasError;
				return;
			}
            else if (!IsTraceExecution)
            {
				GlobalVariables.GlobalVariables.Instance.SetValueIfGlobalVariable(variableID, value);
            }

			//Also set the value for workflow level variables.
			Variables[variableID] = value;
		}

		/// <summary>
		/// Uses the fixed uniqueness code "WorkflowGenerated".
		/// </summary>
		public void CreateNotification(string text)
		{
			CreateNotification(text, "WorkflowGenerated");
		}

		public void CreateNotification(string text, string uniquenessCode)
		{
			// Simulation-only traces throw here before any notification is created.
			RejectTraceExternalAccess("notifications");
			Notifications.NotificationsManager.Instance.CreateNotification(text, Id, uniquenessCode);
		}

		public void CreateNotification(string text, bool critical, string uniquenessCode)
		{
			RejectTraceExternalAccess("notifications");
			Notifications.NotificationsManager.Instance.CreateNotification(text, Id, critical, uniquenessCode);
		}

		/// <summary>
		/// Copying can fail if another thread changes the dictionary during enumeration. The list
		/// is cleared on each of the three attempts, so a retry never keeps partial entries. A null
		/// dictionary gives an empty list.
		/// </summary>
		internal List<MessageLog.Variable> GetLoggerVariables()
		{
			int attempts = 0;
			List<MessageLog.Variable> variables = new List<MessageLog.Variable>();
			while (attempts < 3)
			{
				try
				{
					variables.Clear();
					if (Variables != null)
					{
						foreach (var var in Variables)
						{
							variables.Add(new MessageLog.Variable { Name = var.Key, Value = var.Value });
						}
					}
					return variables;
				}
				catch //Just in case there is a concurrency issue, this is rare and won't hurt the retry.
				{
					attempts++;
					continue;
				}
			}

			throw new Exception("Failed to get variables after three attempts.");
		}

		/// <summary>
		/// Keys are upper case when written by SetVariable. ApplyRestrictedCodeResult replaces the
		/// whole dictionary at once.
		/// </summary>
		private Dictionary<string, string> Variables { get; set; }
	}
}
