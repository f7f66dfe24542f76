/*
 * Holds the running state of one workflow execution: the ordered activity instances (the receiver
 * first, the latest last), the current messages and the error and filter flags. ProcessVariables
 * expands ${...} placeholders by calling the binding resolver or GetVariable.
 * ConfigureTraceExecution switches the instance into trace mode. Trace settings then override live
 * configuration, a simulation-only policy blocks data tables, lookups, notifications, server
 * context and shared counters, and an optional recorder captures provenance. For restricted code
 * in a trace, CopyRestrictedCodeState makes a bounded snapshot and ApplyRestrictedCodeResult
 * checks the result and writes it back. Dispose advances the data tables used and disposes every
 * held message.
 */
using DravaZo.BaseTypes;
using DravaZo.Execution;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Integrations;
using DravaZo.Integrations.MessageTypeOptions;
using IntegrationHost.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DravaZo
{
    public partial class WorkflowInstance : IDisposable, IWorkflowInstance, IServerContextProvider
    {
		/// <summary>
		/// Built with this instance, and used by ProcessVariables for placeholder bodies that parse
		/// as binding expressions.
		/// </summary>
		private readonly BindingExpressionRuntimeResolver bindingExpressionResolver;
		/// <summary>
		/// Remembers which list object the binding index was built from. Activities has a public
		/// setter, so a replaced list forces a rebuild.
		/// </summary>
		private List<IActivityInstance> indexedBindingActivities;
		private readonly Dictionary<Guid, IActivityInstance> bindingActivityIndex = new Dictionary<Guid, IActivityInstance>();
		private readonly Dictionary<Guid, Functions.Settings.ISetting> bindingSettingIndex = new Dictionary<Guid, Functions.Settings.ISetting>();
		/// <summary>
		/// The activity count at the last indexing. A different count also forces a rebuild.
		/// </summary>
		private int indexedBindingActivityCount;
		/// <summary>
		/// Set when the instance is created, and served as RECEIVEDDATE.
		/// </summary>
		private DateTime receivedDate = DateTime.Now;
		/// <summary>
		/// Names of data tables read or moved during this execution. Each one is advanced a row in
		/// MoveUtilizedDataTablesForward.
		/// </summary>
		private Org.BouncyCastle.Utilities.Collections.HashSet utilizedDataTables = new Org.BouncyCastle.Utilities.Collections.HashSet();
		private IReadOnlyDictionary<Guid, Functions.Settings.ISetting> traceSettings;
		private Execution.WorkflowTraceRuntimePolicyContext traceRuntimePolicy;
		private Execution.WorkflowTraceProvenanceRecorder traceProvenanceRecorder;
		/// <summary>
		/// Created only for simulation-only traces, so simulated COUNTER values stay private to the
		/// trace.
		/// </summary>
		private Dictionary<string, long> traceCounters;
		/// <summary>
		/// Id is the root function's Id, not a per-run value; per-run identity is InstanceId. The
		/// index fields start matched to the empty list, so no rebuild is needed at first.
		/// </summary>
		public WorkflowInstance(Guid rootFunctionId, int instanceID)
		{
			Id = rootFunctionId;
			InstanceId = instanceID;
			Activities = new List<IActivityInstance>();
			Variables = new Dictionary<string, string>();
			indexedBindingActivities = Activities;
			bindingExpressionResolver = new BindingExpressionRuntimeResolver(this);
		}

		public int InstanceId { get; set; }

		internal Execution.WorkflowExecutionTraceContext ExecutionTraceContext { get; set; }
		public bool HasActiveExecutionTrace => ExecutionTraceContext != null;
		public IntegrationHost.Types.IServerContext Server
		{
			get
			{
				RejectTraceExternalAccess("server context");
				return SystemSettings.Instance.ServerContext;
			}
		}
		/// <summary>
		/// Any trace settings mean a trace. Simulation-only is the stricter case that also blocks
		/// production stores.
		/// </summary>
		internal bool IsTraceExecution => traceSettings != null;

		// A simulation trace must never read or write the service's production data.
		internal bool IsSimulationOnlyTrace => traceRuntimePolicy?.EnforceSimulationOnly == true;

		/// <summary>
		/// Without a policy this does nothing. With one, the policy decides whether execution may
		/// go on.
		/// </summary>
		internal void CheckTraceExecution()
		{
			traceRuntimePolicy?.CheckExecution();
		}

		private void RejectTraceExternalAccess(string operation)
		{
			if (IsSimulationOnlyTrace)
			{
				throw new Execution.WorkflowTracePolicyException($"This simulated trace cannot access {operation}.");
			}
		}

		/// <summary>
		/// Call this before activities are added: AddActivity resolves and attaches a setting only
		/// when traceSettings is already set.
		/// </summary>
		internal void ConfigureTraceExecution(IReadOnlyDictionary<Guid, Functions.Settings.ISetting> settings, Execution.WorkflowTraceRuntimePolicyContext runtimePolicy = null, Execution.WorkflowTraceProvenanceRecorder provenanceRecorder = null)
		{
			traceSettings = settings;
			traceRuntimePolicy = runtimePolicy;
			traceProvenanceRecorder = provenanceRecorder;
			if (IsSimulationOnlyTrace)
			{
				traceCounters = new Dictionary<string, long>();
			}
		}

		/// <summary>
		/// This and the following recorder methods do nothing when no provenance recorder was
		/// configured.
		/// </summary>
		internal WorkflowTraceProvenance TraceProvenance => traceProvenanceRecorder?.Result;

		internal bool IsCapturingTraceProvenance => traceProvenanceRecorder != null;

		internal Execution.WorkflowTraceCheckpointScope BeginTraceProvenanceCheckpoint(Guid componentSettingId, string kind, string label, int actionIndex = 0, string sourcePath = "", string sourceValue = "")
		{
			return traceProvenanceRecorder?.BeginCheckpoint(this, componentSettingId, kind, label, actionIndex, sourcePath, sourceValue);
		}

		internal void CompleteTraceProvenanceCheckpoint(Execution.WorkflowTraceCheckpointScope scope, string status, string detail = "", ITransformerAction action = null)
		{
			traceProvenanceRecorder?.CompleteCheckpoint(this, scope, status, detail, action);
		}

		internal void RecordTraceConditionCheck(WorkflowTraceConditionCheck check)
		{
			traceProvenanceRecorder?.RecordConditionCheck(check);
		}

		internal void RecordTraceMessageAcquired(string label)
		{
			traceProvenanceRecorder?.RecordMessageAcquired(this, label);
		}

		internal void BeginTraceTemplateResolution(Guid settingId, string template, bool captureUnresolved, string sourceTemplateProperty = "")
		{
			traceProvenanceRecorder?.BeginTemplateResolution(this, settingId, template, captureUnresolved, sourceTemplateProperty);
		}

		internal void CompleteTraceTemplateResolution(string resolvedText, Functions.MessageTypes messageType)
		{
			traceProvenanceRecorder?.CompleteTemplateResolution(this, resolvedText, messageType);
		}

		internal void RecordTraceWorkflowSetIdSubstitution(string segmentHeader, int segmentInstance, int fieldLocation, string value)
		{
			traceProvenanceRecorder?.RecordWorkflowSetIdSubstitution(segmentHeader, segmentInstance, fieldLocation, value);
		}

		internal void RecordTraceRemainingWorkflowSetIds(string text)
		{
			traceProvenanceRecorder?.RecordRemainingWorkflowSetIds(text);
		}

		internal Functions.Settings.ISetting GetTraceSetting(Guid settingId)
		{
			return ResolveSetting(settingId);
		}

		/// <summary>
		/// Returns a copy with case-insensitive keys, so changes to the snapshot never reach
		/// Variables.
		/// </summary>
		internal Dictionary<string, string> GetTraceVariablesSnapshot()
		{
			return new Dictionary<string, string>(Variables, StringComparer.OrdinalIgnoreCase);
		}

		internal bool ShouldSimulateTraceTransformerAction(ITransformerSetting setting, int actionIndex)
		{
			return traceRuntimePolicy?.ShouldSimulateTransformerAction(setting, actionIndex) == true;
		}

		internal bool TryHandleTraceTransformerAction(ITransformerSetting setting, int actionIndex, ITransformerAction action)
		{
			return traceRuntimePolicy?.TryHandleTransformerAction(setting, actionIndex, action, this) == true;
		}

		/// <summary>
		/// Lookup order: the trace's setting map, then null for a simulation-only trace, else the
		/// live configuration.
		/// </summary>
		private Functions.Settings.ISetting ResolveSetting(Guid settingId)
		{
			if (traceSettings != null && traceSettings.TryGetValue(settingId, out var traceSetting))
			{
				return traceSetting;
			}

			// A simulation must never reopen the live routing configuration merely because the
			// running service may have saved new settings while this session is being tested.
			if (IsSimulationOnlyTrace)
			{
				return null;
			}

			return FunctionHelpers.GetSettingById(settingId);
		}


		public Guid Id { get; internal set;}

		public IMessage Message { get; private set;}

		public IMessage ResponseMessage { get; private set;}

		public bool Filtered { get; set; } = false;

		public bool HasErrored { get; private set; }

		/// <summary>
		/// Sets both flags. Setting WORKFLOWERROR to false later clears HasErrored but not
		/// ErrorMessage.
		/// </summary>
		public void Errored(string errorMessage)
		{
			HasErrored = true;
			ErrorMessage = errorMessage;
		}

		public string ErrorMessage { get; private set; }

		/// <summary>
		/// For a receiver, inbound means the received Message and any other direction means its
		/// ResponseMessage. For a sender this is reversed, and inbound is the reply. Settings of
		/// any other kind give null.
		/// </summary>
		internal IMessage GetMessage(Guid settingId, MessageSourceDirection direction)
		{
			//Get the activity for this settingID
			IActivityInstance activity = GetActivityInstance(settingId);
			if (activity != null)
			{
				//Check the type of the setting
				Functions.Settings.ISetting functionSetting = ResolveSetting(settingId);
				if (functionSetting is Functions.Settings.IReceiverSetting)
				{
					if (direction == MessageSourceDirection.inbound)
					{
						return activity.Message;
					}
					else
					{
						return activity.ResponseMessage;
					}
				}
				else if (functionSetting is Functions.Settings.ISenderSetting)
				{
					if (direction == MessageSourceDirection.inbound)
					{
						return activity.ResponseMessage;
					}
					else
					{
						return activity.Message;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// The public path never defers SetID placeholders.
		/// </summary>
		public string ProcessVariables(string value)
		{
			return ProcessVariables(value, false);
		}

		/// <summary>
		/// Scans left to right. Each "${" is paired with the next "}", and the body is resolved as
		/// a binding expression or else through GetVariable. A null result keeps the placeholder
		/// text verbatim. Replacement text is not scanned again, and nested placeholders are not
		/// supported: "${A${B}}" has the body "A${B". For example, "Hi ${NAME}!" with NAME set to
		/// Bob gives "Hi Bob!". Every append is checked against the trace text limit first.
		/// </summary>
		internal string ProcessVariables(string value, bool deferWorkflowSetId)
		{
			WorkflowTraceRuntimePolicyContext.CheckTextLength(value?.Length ?? 0);
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			int startIndex = value.IndexOf("${", StringComparison.Ordinal);
			if (startIndex < 0)
			{
				return value;
			}

			StringBuilder processedValue = new StringBuilder(value.Length);
			int copyIndex = 0;
			while (startIndex >= 0)
			{
				CheckTraceExecution();
				WorkflowTraceRuntimePolicyContext.CheckTextLength((long)processedValue.Length + startIndex - copyIndex);
				processedValue.Append(value, copyIndex, startIndex - copyIndex);
				// The search starts after "${", so "${}" gives an empty body, and an unclosed "${"
				// copies the rest of the input unchanged.
				int endIndex = value.IndexOf('}', startIndex + 2);
				if (endIndex < 0)
				{
					WorkflowTraceRuntimePolicyContext.CheckTextLength((long)processedValue.Length + value.Length - startIndex);
					processedValue.Append(value, startIndex, value.Length - startIndex);
					return processedValue.ToString();
				}

				string placeholderValue = value.Substring(startIndex + 2, endIndex - startIndex - 2);
				string replacementValue;
				if (WorkflowExpressions.BindingExpressionParser.TryParseBody(placeholderValue, out var bindingExpression))
				{
					replacementValue = bindingExpressionResolver.Resolve(bindingExpression);
				}
				else
				{
					replacementValue = GetVariable(placeholderValue);
				}

				if (replacementValue == null)
				{
					int outputIndex = processedValue.Length;
					int placeholderLength = endIndex - startIndex + 1;
					// A SetID placeholder is not reported as unresolved when deferWorkflowSetId is
					// set.
					if (!deferWorkflowSetId || !string.Equals(placeholderValue, "SetID", StringComparison.Ordinal))
					{
						traceProvenanceRecorder?.RecordUnresolvedTemplateSubstitution(
							placeholderValue,
							outputIndex,
							placeholderLength,
							startIndex,
							placeholderLength);
					}
					WorkflowTraceRuntimePolicyContext.CheckTextLength((long)processedValue.Length + endIndex - startIndex + 1);
					processedValue.Append(value, startIndex, endIndex - startIndex + 1);
				}
				else
				{
					int outputIndex = processedValue.Length;
					WorkflowTraceRuntimePolicyContext.CheckTextLength((long)processedValue.Length + replacementValue.Length);
					processedValue.Append(replacementValue);
					traceProvenanceRecorder?.RecordTemplateSubstitution(
						placeholderValue,
						replacementValue,
						outputIndex,
						replacementValue.Length,
						startIndex,
						endIndex - startIndex + 1);
				}

				// Continues after the closing brace, so text inside a replacement is never read as
				// a placeholder.
				copyIndex = endIndex + 1;
				startIndex = value.IndexOf("${", copyIndex, StringComparison.Ordinal);
			}

			if (copyIndex < value.Length)
			{
				WorkflowTraceRuntimePolicyContext.CheckTextLength((long)processedValue.Length + value.Length - copyIndex);
				processedValue.Append(value, copyIndex, value.Length - copyIndex);
			}

			return processedValue.ToString();
		}

		/// <summary>
		/// Returns the first activity with this Id, and throws ArgumentException listing the valid
		/// Ids instead of returning null.
		/// </summary>
		public IActivityInstance GetActivityInstance(Guid settingId)
		{
			IActivityInstance activity = Activities.FirstOrDefault(p => p.Id == settingId);
			if (activity == null)
			{
				var availableActivities = string.Join(", ", Activities.Select(a => $"{a.Id}: {a.Name}"));
				throw new ArgumentException($"No activity found with ID '{settingId}'. Valid IDs are: {availableActivities}.", nameof(settingId));
			}
			return activity;
		}

		/// <summary>
		/// Only non-null settings are cached, so a miss is looked up again next time. The cache is
		/// emptied whenever the activity index is rebuilt.
		/// </summary>
		internal Functions.Settings.ISetting GetBindingSourceSetting(Guid settingId)
		{
			if (bindingSettingIndex.TryGetValue(settingId, out Functions.Settings.ISetting cachedSetting))
			{
				return cachedSetting;
			}

			Functions.Settings.ISetting setting = ResolveSetting(settingId);
			if (setting != null)
			{
				bindingSettingIndex[settingId] = setting;
			}

			return setting;
		}

		internal bool TryGetExecutedBindingActivity(Guid settingId, out IActivityInstance activityInstance)
		{
			EnsureBindingActivityIndexCurrent();
			return bindingActivityIndex.TryGetValue(settingId, out activityInstance);
		}

		/// <summary>
		/// When the same Id appears more than once, the first activity in the list is indexed.
		/// ApplyTraceSenderOutputs, by contrast, targets the last one.
		/// </summary>
		private void EnsureBindingActivityIndexCurrent()
		{
			if (ReferenceEquals(indexedBindingActivities, Activities) &&
				indexedBindingActivityCount == Activities.Count)
			{
				return;
			}

			bindingActivityIndex.Clear();
			bindingSettingIndex.Clear();
			indexedBindingActivities = Activities;
			indexedBindingActivityCount = Activities.Count;
			foreach (var activity in Activities)
			{
				if (!bindingActivityIndex.ContainsKey(activity.Id))
				{
					bindingActivityIndex.Add(activity.Id, activity);
				}
			}
		}

		/// <summary>
		/// Adds to the index in place. If Activities was replaced by another list, a full rebuild
		/// is done instead.
		/// </summary>
		private void IndexBindingActivity(IActivityInstance activityInstance)
		{
			if (!ReferenceEquals(indexedBindingActivities, Activities))
			{
				EnsureBindingActivityIndexCurrent();
				return;
			}

			if (!bindingActivityIndex.ContainsKey(activityInstance.Id))
			{
				bindingActivityIndex.Add(activityInstance.Id, activityInstance);
			}
			indexedBindingActivityCount = Activities.Count;
		}

		/// <summary>
		/// The new activity becomes the current one (the last in the list), and the workflow
		/// Message follows it.
		/// </summary>
		public void AddActivity(IMessage message, Guid functionId)
		{
			var activity = new ActivityInstance(message, functionId, traceSettings != null ? ResolveSetting(functionId) : null);
			Activities.Add(activity);
			IndexBindingActivity(activity);
			Message = message;
		}

		/// <summary>
		/// Needs a current activity that is an ActivityInstance. Both that activity and the
		/// workflow take the response.
		/// </summary>
		public void SetReponseMessage(IMessage responseMessage)
		{
			(CurrentActivityInstance as ActivityInstance).ResponseMessage = responseMessage;
			ResponseMessage = responseMessage;
		}

		/// <summary>
		/// Works only in a trace, and on the latest activity with this Id. A null argument leaves
		/// that side unchanged. Workflow-level Message and ResponseMessage change only when that
		/// activity is the current one.
		/// </summary>
		internal void ApplyTraceSenderOutputs(Guid settingId, IMessage sentMessage, IMessage responseMessage)
		{
			if (!IsTraceExecution)
			{
				throw new InvalidOperationException("Simulated sender outputs can only be applied during a trace execution.");
			}

			var activity = Activities.OfType<ActivityInstance>().LastOrDefault(item => item.Id == settingId);
			if (activity == null)
			{
				throw new InvalidOperationException($"The simulated sender activity '{settingId}' has not been prepared.");
			}
			if (sentMessage != null)
			{
				activity.Message = sentMessage;
				if (ReferenceEquals(CurrentActivityInstance, activity))
				{
					Message = sentMessage;
				}
			}
			if (responseMessage != null)
			{
				activity.ResponseMessage = responseMessage;
				if (ReferenceEquals(CurrentActivityInstance, activity))
				{
					ResponseMessage = responseMessage;
				}
			}
		}

		//Creates an activity that uses the message of an activity that has already executed.
		public void AddActivity(Guid sourceFunction, Guid functionId)
		{
			// The loop keeps the last match, so the most recent run of the source activity
			// supplies the message. If none is found, an exception is thrown.
			IActivityInstance sourceActivityInstance = null;
			foreach (var activity in Activities)
			{
				if (activity.Id == sourceFunction)
				{
					sourceActivityInstance = activity;
				}
			}

			if (sourceActivityInstance == null)
			{
				throw new Exception(string.Format("Cannot create a new activity that gets it's source message from the activity {0} as this activity hasn't executed", sourceFunction));
			}

			var activity_ = new ActivityInstance(sourceActivityInstance.Message, functionId, traceSettings != null ? ResolveSetting(functionId) : null);
			Activities.Add(activity_);
			IndexBindingActivity(activity_);
			Message = activity_.Message;
		}

		public List<IActivityInstance> Activities { get; set; }

		
		/// <summary>
		/// True only when there are at least two activities and every one after the receiver is
		/// filtered. It sets Filtered, but never clears it.
		/// </summary>
		public bool CheckActivitiesAfterReceiverFiltered()
		{
			if (Activities.Count < 2)
			{
				return false;
			}

			//If every activity after the receiver was filtered, the whole workflow is filtered.
			for(int i = 1; i < Activities.Count;i++)
			{
				if(Activities[i].Filtered == false)
				{
					return false;
				}
			}

			this.Filtered = true;
			return this.Filtered;
		}

		public bool ForceCurrentActivityToTheReceiver { get; set; }

		/// <summary>
		/// Needs at least one activity. The forced case returns the receiver even when later
		/// activities exist.
		/// </summary>
		public IActivityInstance CurrentActivityInstance 
		{
			get
			{
				//This case is for a data request, since there will be a receiver, and a data send, current should be the receiver.
				if(ForceCurrentActivityToTheReceiver)
				{
					return Activities[0];
				}
				return Activities[Activities.Count - 1];
			}
		}

		/// <summary>
		/// Data tables are advanced before the messages are disposed.
		/// </summary>
		public void Dispose()
		{
			MoveUtilizedDataTablesForward();

			//Dispose of the messages of the workflow and of its activities
			if (this.Message != null)
			{
				this.Message.Dispose();
			}

			if (this.ResponseMessage != null)
			{
				this.ResponseMessage.Dispose();
			}

			foreach(var activity in Activities)
			{
				if (activity.Message != null)
				{
					activity.Message.Dispose();
				}
				if (activity.ResponseMessage != null)
				{
					activity.ResponseMessage.Dispose();
				}
			}
		}

		/// <summary>
		/// Each table used in this execution moves forward one row. The set is then cleared, so a
		/// second call does nothing. Simulation-only traces skip this.
		/// </summary>
		public void MoveUtilizedDataTablesForward()
		{
			if (IsSimulationOnlyTrace)
			{
				return;
			}
			if (utilizedDataTables.Count > 0)
			{
				foreach (var dataTable in utilizedDataTables)
				{
					DataTables.DataTables.Instance.MoveToNextRow(dataTable.ToString(), this.Id);
				}

				utilizedDataTables.Clear();
			}
		}

		/// <summary>
		/// The log status is Filtered when the instance is filtered or PostExecutionFilter equals
		/// "true" in any case, otherwise Completed. Simulation-only traces log nothing.
		/// </summary>
		internal void MarkReceiverAsCompleted(IReceiverSetting receiverSetting)
		{
			if (IsSimulationOnlyTrace)
			{
				return;
			}
			var logItemStatus = MessageLog.LogItemStatus.Completed;
			if (Filtered || String.Equals(this.GetVariable("PostExecutionFilter"), "true", StringComparison.InvariantCultureIgnoreCase))
			{
				logItemStatus = MessageLog.LogItemStatus.Filtered;
			}
			MessageLog.MessageLogger.Instance.AddMessage(new MessageLog.MessageEvent(this, receiverSetting.Id, logItemStatus));
		}

		public string LookupValue(string lookupTableName, string from)
		{
			RejectTraceExternalAccess("lookup tables");
			return LookupTables.LookupTables.Instance.GetValue(lookupTableName, from);
		}

		
		/// <summary>
		/// Each data table method first rejects simulation-only traces, then records the table so
		/// it advances at Dispose. Reads are scoped to the root function Id.
		/// </summary>
		public string DataTableGetValue(string dataTableName, string fieldName)
		{
			RejectTraceExternalAccess("data tables");
			utilizedDataTables.Add(dataTableName);
			return DataTables.DataTables.Instance.GetField(dataTableName, Id, fieldName);
		}

		public string DataTableGetValue(string dataTableName)
		{
			RejectTraceExternalAccess("data tables");
			utilizedDataTables.Add(dataTableName);
			return DataTables.DataTables.Instance.GetCurrentValue(dataTableName, Id);
		}

		public string DataTableGetRandomValue(string dataTableName)
		{
			RejectTraceExternalAccess("data tables");
			utilizedDataTables.Add(dataTableName);
			return DataTables.DataTables.Instance.GetRandomValue(dataTableName);
		}

		public void DataTableMoveToRow(string dataTableName, string key)
		{
			RejectTraceExternalAccess("data tables");
			utilizedDataTables.Add(dataTableName);
			DataTables.DataTables.Instance.MoveToRow(dataTableName, Id, key);
		}

		public void DataTableMoveToNextRow(string dataTableName)
		{
			RejectTraceExternalAccess("data tables");
			utilizedDataTables.Add(dataTableName);
			DataTables.DataTables.Instance.MoveToNextRow(dataTableName, Id);
		}

		public void DataTableMoveToRandomRow(string dataTableName)
		{
			RejectTraceExternalAccess("data tables");
			utilizedDataTables.Add(dataTableName);
			DataTables.DataTables.Instance.MoveToRandomRow(dataTableName, Id);
		}

		/// <summary>
		/// Metadata queries such as this one do not mark the table as used, so they do not advance
		/// it.
		/// </summary>
		public System.Collections.Generic.List<string> DataTableGetFieldNames(string dataTableName)
		{
			RejectTraceExternalAccess("data tables");
			return DataTables.DataTables.Instance.GetFieldNames(dataTableName);
		}

		public int DataTableGetRowCount(string dataTableName)
		{
			RejectTraceExternalAccess("data tables");
			return DataTables.DataTables.Instance.GetRowCount(dataTableName);
		}

		public bool DataTableContainsRow(string dataTableName, string key)
		{
			RejectTraceExternalAccess("data tables");
			return DataTables.DataTables.Instance.ContainsRow(dataTableName, key);
		}

		public IMessage CreateMessage(BaseTypes.MessageTypes messageType, string text)
		{
			return FunctionHelpers.GetFunctionMessage(text, messageType);
		}

		public IMessage CreateMessage(BaseTypes.MessageTypes messageType, string text, IMessageTypeOptions options)
		{
			return FunctionHelpers.GetFunctionMessage(text, messageType, options);
		}

		/// <summary>
		/// The receiver is always the first activity.
		/// </summary>
		public IActivityInstance ReceivingActivityInstance 
		{
			get
			{
				return Activities[0];
			}
		}

		public bool IsOnActivityQueue { get; internal set; }

		/// <summary>
		/// Copies only variables and messages of the allowed text types. Other messages become
		/// null. When a code sender expects a response and none exists yet, one is built from its
		/// template. The response type is the explicit type, or the sender's message type for a
		/// blank template, or the type detected from the template text.
		/// </summary>
		internal WorkflowTraceRestrictedCodeInvocation CopyRestrictedCodeState()
		{
			CheckTraceExecution();
			if (!IsTraceExecution)
			{
				throw new Execution.WorkflowTracePolicyException("Restricted Code requires Trace.");
			}

			WorkflowTraceRestrictedCodeInvocation state = new WorkflowTraceRestrictedCodeInvocation
			{
				Variables = GetTraceVariablesSnapshot(),
				ReceivedMessage = CopyRestrictedMessage(ReceivingActivityInstance.Message),
				CurrentMessage = CopyRestrictedMessage(CurrentActivityInstance.Message),
				ResponseMessage = CopyRestrictedMessage(CurrentActivityInstance.ResponseMessage)
			};
			// Tells the code that the received and current messages are one object, so edits to
			// them must agree.
			state.CurrentMessageIsReceivedMessage = state.ReceivedMessage != null
				&& state.CurrentMessage != null
				&& ReferenceEquals(ReceivingActivityInstance.Message, CurrentActivityInstance.Message);
			if (state.ResponseMessage == null
				&& ResolveSetting(CurrentActivityInstance.Id) is ICodeSenderSetting codeSender
				&& codeSender.UseResponse)
			{
				string template = codeSender.ResponseMessageTemplate ?? string.Empty;
				Functions.MessageTypes responseType = codeSender.ResponseMessageType != Functions.MessageTypes.Auto
					? codeSender.ResponseMessageType
					: string.IsNullOrWhiteSpace(template)
						? codeSender.MessageType
						: FunctionHelpers.DeterminMessageType(template);
				if (IsRestrictedMessageType((int)responseType))
				{
					IMessage responseTemplate = FunctionHelpers.GetFunctionMessage(template, responseType, codeSender.MessageTypeOptions);
					state.ResponseMessage = CopyRestrictedMessage(responseTemplate);
				}
			}
			ValidateRestrictedStateSize(state.Variables, state.ReceivedMessage, state.CurrentMessage, state.ResponseMessage);
			return state;
		}

		/// <summary>
		/// Only FunctionMessage instances are copied. TextMessage is always reported as Text,
		/// whatever its MessageType says.
		/// </summary>
		private static WorkflowTraceRestrictedCodeMessage CopyRestrictedMessage(IMessage message)
		{
			if (message == null)
			{
				return null;
			}
			if (!(message is FunctionMessage functionMessage))
			{
				return null;
			}
			Functions.MessageTypes type = functionMessage is TextMessage ? Functions.MessageTypes.Text : functionMessage.MessageType;
			if (!IsRestrictedMessageType((int)type))
			{
				return null;
			}
			return new WorkflowTraceRestrictedCodeMessage { Text = message.Text, MessageType = (int)type };
		}

		private static bool IsRestrictedMessageType(int value)
		{
			switch (value)
			{
				case (int)Functions.MessageTypes.Text:
				case (int)Functions.MessageTypes.HL7V2:
				case (int)Functions.MessageTypes.JSON:
				case (int)Functions.MessageTypes.XML:
				case (int)Functions.MessageTypes.HL7V3:
				case (int)Functions.MessageTypes.CDA:
				case (int)Functions.MessageTypes.FHIR:
				case (int)Functions.MessageTypes.CSV:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Limits: at most 512 variables; each key non-blank, at most 200 characters and free of
		/// control characters; each value and message at most 262144 characters; and at most
		/// 1048576 characters in total, counting keys. For example, three messages at the maximum
		/// (786432) leave 262144 characters for all variables.
		/// </summary>
		private static void ValidateRestrictedStateSize(Dictionary<string, string> variables, params WorkflowTraceRestrictedCodeMessage[] messages)
		{
			if (variables == null || variables.Count > 512)
			{
				throw new Execution.WorkflowTracePolicyException("Code Trace variable limit exceeded.");
			}
			long total = 0;
			foreach (var item in variables)
			{
				if (string.IsNullOrWhiteSpace(item.Key) || item.Key.Length > 200 || item.Key.Any(char.IsControl) || (item.Value?.Length ?? 0) > 262144)
					throw new Execution.WorkflowTracePolicyException("Code Trace variable limit exceeded.");
				total += item.Key.Length + (item.Value?.Length ?? 0);
			}
			foreach (WorkflowTraceRestrictedCodeMessage message in messages)
			{
				if (message == null)
				{
					continue;
				}
				if (!IsRestrictedMessageType(message.MessageType) || message.Text == null || message.Text.Length > 262144)
					throw new Execution.WorkflowTracePolicyException("Code Trace message limit exceeded.");
				total += message.Text.Length;
			}
			if (total > 1048576)
			{
				throw new Execution.WorkflowTracePolicyException("Code Trace state limit exceeded.");
			}
		}

		/// <summary>
		/// Every check and message preparation happens before any state changes, so a rejected
		/// result leaves the instance as it was. Names are upper-cased the same way SetVariable
		/// does.
		/// </summary>
		internal void ApplyRestrictedCodeResult(WorkflowTraceRestrictedCodeResult result, WorkflowTraceRestrictedCodeInvocation before)
		{
			CheckTraceExecution();
			if (!IsTraceExecution || result == null || !result.Succeeded || result.Skipped)
			{
				throw new Execution.WorkflowTracePolicyException("No complete restricted Code result is available.");
			}

			ValidateRestrictedStateSize(result.VariableChanges, result.ReceivedMessage, result.CurrentMessage, result.ResponseMessage);

			var nextVariables = new Dictionary<string, string>(Variables);
			foreach (var change in result.VariableChanges)
			{
				string name = change.Key.ToUpper();
				// Control variables are refused here, because SetVariable would treat them
				// specially.
				if (name == "SERVERROLE" || name == "WORKFLOWERROR" || name == "POSTEXECUTIONFILTER")
				{
					throw new Execution.WorkflowTracePolicyException("Restricted Code cannot change native workflow control variables.");
				}
				nextVariables[name] = change.Value;
			}
			// The merged state is checked again, with each message falling back to its value
			// before the code ran when the result did not change it.
			ValidateRestrictedStateSize(nextVariables, result.ReceivedMessage ?? before.ReceivedMessage, result.CurrentMessage ?? before.CurrentMessage, result.ResponseMessage ?? before.ResponseMessage);

			// Two different results for one shared message object cannot both apply, so they are
			// rejected.
			bool samePhysicalMessage = ReferenceEquals(ReceivingActivityInstance.Message, CurrentActivityInstance.Message);
			if (samePhysicalMessage && result.ReceivedMessage != null && result.CurrentMessage != null
				&& (result.ReceivedMessage.Text != result.CurrentMessage.Text || result.ReceivedMessage.MessageType != result.CurrentMessage.MessageType))
			{
				throw new Execution.WorkflowTracePolicyException("Conflicting changes target the same Code Trace message.");
			}

			// A null change means the message is unchanged. A change needs an original of the same
			// message type, and it is rebuilt with the target setting's message options.
			IMessage Prepare(WorkflowTraceRestrictedCodeMessage change, WorkflowTraceRestrictedCodeMessage original, Guid settingId)
			{
				if (change == null)
				{
					return null;
				}
				if (original == null || change.MessageType != original.MessageType)
				{
					throw new Execution.WorkflowTracePolicyException("The restricted Code message target changed.");
				}
				IMessageTypeOptions options = ResolveSetting(settingId) is IFunctionWithMessageSetting targetSetting ? targetSetting.MessageTypeOptions : null;
				return FunctionHelpers.GetFunctionMessage(change.Text, (Functions.MessageTypes)change.MessageType, options);
			}

			var preparedReceived = Prepare(result.ReceivedMessage, before.ReceivedMessage, ReceivingActivityInstance.Id);
			var preparedCurrent = Prepare(result.CurrentMessage, before.CurrentMessage, CurrentActivityInstance.Id);
			var preparedResponse = Prepare(result.ResponseMessage, before.ResponseMessage, CurrentActivityInstance.Id);

			// The execution policy is checked once more just before committing, so a stop raised
			// during preparation prevents a partial apply.
			CheckTraceExecution();
			Variables = nextVariables;
			if (samePhysicalMessage)
			{
				// For a shared message, only the current activity is updated, and the current
				// change takes priority over the received one.
				IMessage senderMessage = preparedCurrent ?? preparedReceived;
				if (senderMessage != null)
				{
					ApplyTraceSenderOutputs(CurrentActivityInstance.Id, senderMessage, null);
				}
			}
			else
			{
				if (preparedReceived != null)
				{
					ApplyTraceSenderOutputs(ReceivingActivityInstance.Id, preparedReceived, null);
				}
				if (preparedCurrent != null)
				{
					ApplyTraceSenderOutputs(CurrentActivityInstance.Id, preparedCurrent, null);
				}
			}
			if (preparedResponse != null)
			{
				ApplyTraceSenderOutputs(CurrentActivityInstance.Id, null, preparedResponse);
			}
		}

		/// <summary>
		/// One Random is shared by all instances, and every use locks on this object.
		/// </summary>
		private static readonly object RuntimeRandomSync = new object();

		private static readonly Random RuntimeRandom = new Random();

		private enum RuntimeDateOffsetUnit
		{
			Year,
			Month,
			Day
		}
	}
}
