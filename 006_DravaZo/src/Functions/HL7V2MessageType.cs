using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace DravaZo.Functions
{
	/// <summary>
	/// Represents the HL7 V2 message type that will be used with HL7 V2 oriented transport mediums.
	/// </summary>
	[DebuggerDisplay("{DebuggerDisplay,nq}")]
	[DebuggerTypeProxy(typeof(HL7MessageDebuggingProxy))]
	public class HL7V2MessageType : FunctionMessage, DravaZo.Integrations.IHL7Message
	{
		private const string WorkflowSetIdVariable = "${SetID}";

		#region Private Data Members
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Message _hl7Message = null;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Segment _msh = null;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Segment _ackmsh = null;

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string _messageId = null;
		#endregion
		
		///<summary>  
		/// Returns a new instance of the HL7V2 type based on the message text
		/// provided.
		/// </summary>
		public HL7V2MessageType(string text, DravaZo.Workflow.MessageTypeOptions.IMessageTypeOptions messageTypeOptions) : base(text, messageTypeOptions)
		{
		}

		#region Debugging
		/// <summary>
		/// To assist in the Debugger and identify the message because it has increadibly large messages that are difficult to identify
		/// though there details
		/// </summary>
		private string DebuggerDisplay
		{
			get
			{
				// Load and type, will aid here
				Message.Load();

				// find the MessageId, Message-Type and Message-Type Description (e.g. 'ADT^A01^ADT_A01')
				return this.MessageId + ", " + GetPart("MSH-9").Text + " - " + Message.MessageTypeDescription;
			}
		}
		#endregion

		#region Private Properties
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Message Message
		{
			get
			{
				if (_hl7Message == null)
				{
					_hl7Message = new Message((this._text), false);
				}
				return _hl7Message;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Segment MSH
		{
			get
			{
				if (_msh == null)
				{
					_msh = Message.GetPart(new PathSplitter(SegmentsEnum.MSH)) as Segment;
				}
				return _msh;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Segment ACKMSH
		{
			get
			{
				if (_ackmsh == null)
				{
					Message msg = new Message(this.Message.ToString(), false);

					_ackmsh = msg.GetPart(new PathSplitter(SegmentsEnum.MSH)) as Segment;
				}
				return _ackmsh;
			}
		}

		/// <summary>
		/// Defines the message id.
		/// </summary>
		public string MessageId
		{
			get
			{
				if (_messageId == null)
				{
					_messageId = Message.GetPartText(new PathSplitter(SegmentsEnum.MSH.ToString(), 10));
				}

				return _messageId;
			}
		}

		#endregion

		#region Public Overrides

		/// <summary>
		/// Defines whether the message is well formed or not.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public override bool IsWellFormed
		{
			get
			{
				return this.MSH != null;
			}
		}

		/// <summary>
		/// Generates an ACK that is setup to reject the message, with the given setting value
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		public override DravaZo.Integrations.IMessage GenerateRejectMessage(DravaZo.Functions.Settings.IReceiverWithResponseSetting setting)
		{
			return GenerateRejectMessage(setting.RejectMessage);
		}

		/// <summary>
		/// Generates an ACK that is setup to reject the message, with the given setting value
		/// </summary>
		/// <param name="rejectMessage"></param>
		/// <returns></returns>
		public override DravaZo.Integrations.IMessage GenerateRejectMessage(string rejectMessage)
		{
			Segment msh = ProcessMSHForACK(ACKMSH);

			return new HL7V2MessageType(msh.ToString() + string.Format("\rMSA|AR|{0}|{1}", this.MessageId, rejectMessage), this.MessageTypeOptions);
		}

		/// <summary>
		/// Generates an ACK with an error
		/// </summary>
		/// <param name="settting"></param>
		/// <returns></returns>
		public override DravaZo.Integrations.IMessage GenerateErrorMessage(string errorMessage)
		{
			Segment msh = ProcessMSHForACK(ACKMSH);
			if (errorMessage != null)
			{
				int lastIndexOfCR = errorMessage.LastIndexOf("\r\n");
				if (lastIndexOfCR > -1)
				{
					errorMessage = errorMessage.Substring(lastIndexOfCR + 2);
				}
			}

			return new HL7V2MessageType(msh.ToString() + string.Format("\rMSA|AE|{0}|{1}", this.MessageId, errorMessage), this.MessageTypeOptions);
		}

		/// <summary>
		/// Generates an ACK with an error
		/// </summary>
		/// <param name="settting"></param>
		/// <returns></returns>
		public override DravaZo.Integrations.IMessage GenerateErrorMessage(DravaZo.Functions.Settings.IReceiverWithResponseSetting setting)
		{
			if (this.IsWellFormed == false)
			{
				string errorMessage = "Message is null";
				if (this.Message != null)
				{
					if (this.Message.Text != null)
					{
						if (!Execution.WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution)
							Log.Instance.Debug("Could not find MSH segment in message - Message is " + this.Message.Text.Length + " chars long. '" + this.Message.Text + "'");

						if (this.Message.Text.Length > 0)
						{
							errorMessage = "Message is " + this.Message.Text.Length + " chars long.";

							string msgText = "";
							foreach (char c in this.Message.Text.ToCharArray())
							{
								msgText += (int)c + ",";
							}
							if (!Execution.WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution)
								Log.Instance.Debug("Could not find MSH segment in message - the characters are " + msgText);
						}
						else
						{
							errorMessage = "Message is Empty";
						}
					}
					else
					{
						if (!Execution.WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution)
							Log.Instance.Debug("Could not find MSH segment in message - Message.Text is null");
						errorMessage = "Message.Text is null";
					}
				}
				// Build a generic ACK, as the inbound message has no MSH segment to respond to.
				return new HL7V2MessageType("MSH|^~\\&|||||" + string.Format("{0:yyyyMMddHHmmss}", DateTime.Now) + "||ACK^000|||2.1"
					+ "\r" + "MSA|AE|MSGID12349876"
					+ "\r" + "ERR| Could not find MSH segment in message. " + errorMessage, this.MessageTypeOptions);
			}
			return GenerateErrorMessage(setting.ErrorMessage);
		}

		/// <summary>
		/// Generates an ACK with an accepted message
		/// </summary>
		/// <param name="settting"></param>
		/// <returns></returns>
		public override DravaZo.Integrations.IMessage GenerateAcceptMessage(DravaZo.Functions.Settings.IReceiverWithResponseSetting setting)
		{
			Segment msh = ProcessMSHForACK(ACKMSH);

			return new HL7V2MessageType(msh.ToString() + string.Format("\rMSA|AA|{0}", this.MessageId), this.MessageTypeOptions);
		}

		/// <summary>
		/// Processes the MSH segment and returns the MSH for the generated ACK (reversing the sending facilities, and fields)
		/// </summary>
		/// <param name="msh"></param>
		/// <returns></returns>
		private Segment ProcessMSHForACK(Segment msh)
		{
			if (msh == null)
			{
				throw new Exception("Cannot generate response HL7 message because the inbound message doesn't have a MSH segment.");
			}


			string senderFacility = msh.GetPartText(new PathSplitter(SegmentsEnum.MSH.ToString(), 3));
			string senderApplication = msh.GetPartText(new PathSplitter(SegmentsEnum.MSH.ToString(), 4));

			BasePart tempPart = msh.GetPart(new PathSplitter(SegmentsEnum.MSH.ToString(), 3));
			if (tempPart != null)
				tempPart.Text = msh.GetPartText(new PathSplitter(SegmentsEnum.MSH.ToString(), 5));

			tempPart = msh.GetPart(new PathSplitter(SegmentsEnum.MSH.ToString(), 4));
			if (tempPart != null)
				tempPart.Text = msh.GetPartText(new PathSplitter(SegmentsEnum.MSH.ToString(), 6));

			tempPart = msh.GetPart(new PathSplitter(SegmentsEnum.MSH.ToString(), 5));
			if (tempPart != null)
				tempPart.Text = senderFacility;

			tempPart = msh.GetPart(new PathSplitter(SegmentsEnum.MSH.ToString(), 6));
			if (tempPart != null)
				tempPart.Text = senderApplication;

			tempPart = msh.GetPart(new PathSplitter(SegmentsEnum.MSH.ToString(), 9, 1));
			if (tempPart != null)
				tempPart.Text = "ACK";

			tempPart = msh.GetPart(new PathSplitter(SegmentsEnum.MSH.ToString(), 9, 3));
			if (tempPart != null)
				tempPart.Text = "ACK";

			_ackmsh = null;
			return msh;
		}

		/// <summary>
		/// Call the Dispose method to dispose of items in the message type.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();
			if (_hl7Message != null) _hl7Message.Dispose();
		}

		/// <summary>
		/// Gets the value at the given path.
		/// </summary>
		/// <param name="path">
		///	The format of the value as follows...
		///	<para/>SEGMENT-FIELD,COMPONENT,SUBCOMPONENT,REPEAT
		/// <para/>or
		/// <para/>SEGMENT-FIELD[COMPONENT][SUBCOMPONENT]
		/// </param>
		/// <returns></returns>
		public override string GetValueAtPath(string path)
		{
			return Helpers.HL7Decode(GetStructureAtPath(path));
		}

		/// <summary>
		/// Gets the structure including delimiters at the given path.
		/// </summary>
		/// <param name="path">
		///	The format of the value as follows...
		///	<para/>SEGMENT-FIELD,COMPONENT,SUBCOMPONENT,REPEAT
		/// <para/>or
		/// <para/>SEGMENT-FIELD[COMPONENT][SUBCOMPONENT]
		/// </param>
		/// <returns></returns>
		public string GetStructureAtPath(string path)
		{
			PathSplitter splitter = new PathSplitter(path, true);
			return Message.GetPartText(splitter);
		}

		/// <summary>
		/// <para>Sets the value at the given path.</para>
		/// <para>This is used for setting values in HL7.</para>
		/// <para>You should use any adorning values specific to the message type - See 
		///	<see cref="MessageConstants"/> for available delimiters when setting structure.</para>
		/// </summary>
		/// <param name="toPath">
		///	The format of the value as follows. This path can reference further 
		///	down the path than 'fromValue'.
		///	<para/>SEGMENT[INDEX]-FIELD,COMPONENT,SUBCOMPONENT,REPEAT
		/// <para/>OR
		/// <para/>SEGMENT[INDEX]-FIELD[COMPONENT][SUBCOMPONENT]
		/// </param>
		/// <param name="fromValue">
		///	The value that the path will be set to.
		/// <para/>This value can be structure
		/// <para/>Structre adornment is required to manipulate the structure.
		/// <para/>See 
		///	<see cref="MessageConstants"/>
		/// <para/>.FIELDDELIMITER</para>
		/// </param>
		public override void SetValueAtPath(string toPath, string fromValue)
		{
			fromValue = Helpers.HL7Encode(fromValue);
			SetStructureAtPath(toPath, fromValue);
		}
		/// <summary>
		/// Sets the value at the given path and overwrites/adds any structural delimiters.
		/// </summary>
		/// <param name="toPath"></param>
		/// <param name="fromValue"></param>
		public override void SetStructureAtPath(string toPath, string fromValue)
		{
			PathSplitter splitter = new PathSplitter(toPath, true);
			if (fromValue == null)
			{
				fromValue = "";
			}
			BasePart tempPart = Message.GetPart(splitter);

			if (tempPart == null)
			{
				tempPart = Message.CreatePart(splitter, fromValue);
				if (splitter.PathTerminationPoint == PathTypes.SegmentIndex || splitter.PathTerminationPoint == PathTypes.Segment)
					tempPart = null;
			}
			else if (splitter.PathTerminationPoint == PathTypes.Field)
			{
				Field existingField = tempPart as Field;
				if (existingField != null && existingField.IsFieldRepeated)
				{
					//When we add a repeated field, we need to delete the other repeat fields.
					foreach (Field f in existingField.GetRelatedRepeatFields(true))
					{
						((Segment)existingField.Parent).Fields.Remove(f);
					}
				}
			}
			if (tempPart != null)
			{
				tempPart.SetTextQuietly(fromValue);
				tempPart.Reload();
				tempPart.RebuildParentTextQuietly();
			}
		}
		#endregion

		#region IHL7Message Members

		/// <summary>
		/// Once the message is edited, reload to confirm.
		/// </summary>
		internal void Reload()
		{
			if (this.Message.BeginUpdateCount < 1)
			{
				this.Message.Reload();
			}
		}
		internal void ReloadFromInternalMessageParts()
		{
			this.Message.SetTextQuietly(this.Message.ToString());
			if (this.Message.BeginUpdateCount < 1)
			{
				this.Message.Reload();
			}
		}

		/// <summary>
		/// Begins an update of the message.
		/// </summary>
		public void BeginUpdate()
		{
			Message.BeginUpdate();
		}


		/// <summary>
		/// Ends an update of the message.
		/// </summary>
		public void EndUpdate()
		{
			Message.EndUpdate();
		}

		/// <summary>
		/// Processes the message variables that are used on a HL7V2 message type.
		/// </summary>
		/// <param name="workflowInstance"></param>
		public override void ProcessVariables(DravaZo.Integrations.IWorkflowInstance workflowInstance)
		{
			var workflowInstanceObject = (WorkflowInstance)workflowInstance;
			string messageTextBeforeVariableProcessing = _hl7Message?.Text ?? _text ?? string.Empty;
			string messageText = workflowInstanceObject.ProcessVariables(messageTextBeforeVariableProcessing, true);

			if (!string.Equals(messageTextBeforeVariableProcessing, messageText, StringComparison.Ordinal))
			{
				if (_hl7Message == null)
				{
					_text = messageText;
				}
				else
				{
					SetText(messageText);
				}
			}

			if (messageText.IndexOf(WorkflowSetIdVariable, StringComparison.Ordinal) < 0)
			{
				return;
			}

			NormalizeWorkflowSetIdFields(workflowInstanceObject);
		}

		void DravaZo.Integrations.IHL7Part.SetText(string text)
		{
			this.Message.SetTextQuietly(text);
			this.Reload();
		}
		#endregion

		#region IMessage Members

		/// <summary>
		/// Gets the text for the HL7 message
		/// </summary>
		public override string Text
		{
			get
			{
				return Message.Text;
			}
		}

		/// <summary>
		/// Gets the type of message
		/// </summary>
		public override MessageTypes MessageType
		{
			get
			{
				return MessageTypes.HL7V2;
			}
		}

		/// <summary>
		/// Gets the message type options, which can be used to determine how messages should be processed (e.g. what segments should be removed, changed, etc)
		/// </summary>
		public override DravaZo.Workflow.MessageTypeOptions.IMessageTypeOptions MessageTypeOptions
		{
			get
			{
				return _messageTypeOptions;
			}
		}
		#endregion

		#region IHL7Message

		/// <summary>
		/// Gets all the segments in the message
		/// </summary>
		/// <returns></returns>
		public DravaZo.Integrations.IHL7Segments GetSegments()
		{
			this.Message.Load();
			return new Segments(Message.Segments.Values);
		}

		/// <summary>
		/// Gets all the segments in the message with the specific header
		/// </summary>
		/// <param name="header"></param>
		/// <returns></returns>
		public DravaZo.Integrations.IHL7Segments GetSegments(string header)
		{
			if (header == null) return GetSegments();
			if (header.Length != 3)
			{
				throw new ArgumentException("The header must be three letters long. e.g. OBX.");
			}
			this.Message.Load();
			return new Segments(Message.Segments.Values.Where((segment) => { return segment.Header == header; }));
		}

		/// <summary>
		/// Adds a segment to the message.
		/// </summary>
		/// <param name="segment"></param>
		public void AddSegment(DravaZo.Integrations.IHL7Segment segment)
		{
			AddSegment(segment.Text);
		}

		/// <summary>
		/// Adds a segment to the message.
		/// </summary>
		/// <param name="segment"></param>
		public void AddSegment(string segment)
		{
			if (String.IsNullOrWhiteSpace(segment))
				return;

			StringBuilder b = new StringBuilder(this.Message.Text.Trim().TrimEnd('\r', '\n'));
			b.Append("\r");
			b.Append(segment);
			this.Message.SetTextQuietly(b.ToString());
			this.Reload();
		}

		/// <summary>
		/// Gets a segment using the given path, e.g. PID[1]
		/// </summary>
		/// <param name="locationCode"></param>
		/// <returns></returns>
		public DravaZo.Integrations.IHL7Segment GetSegment(string locationCode)
		{
			return Message.GetPart(new PathSplitter(locationCode)) as DravaZo.Integrations.IHL7Segment;
		}

		/// <summary>
		/// Gets a part using the given path, e.g. PID[1]
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public DravaZo.Integrations.IHL7Part GetPart(string path)
		{
			return Message.GetPart(new PathSplitter(path)) as DravaZo.Integrations.IHL7Part;
		}

		public void RemoveSegment(DravaZo.Integrations.IHL7Segment segment)
		{
			Message.Segments.Remove(segment.GetPath());
			this.ReloadFromInternalMessageParts();
		}

		#endregion

		#region Workflow SetID Variables

		/// <summary>
		/// Sets the text of the message and reloads it to keep
		/// the cached segment model aligned with the new text.
		/// </summary>
		protected override void SetText(string text)
		{
			this.Message.SetTextQuietly(text);
			this.Message.Reload();
		}

		private void NormalizeWorkflowSetIdFields(WorkflowInstance workflowInstance)
		{
			Dictionary<string, int> abbreviationCounters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			Dictionary<string, int> scopedCounters = new Dictionary<string, int>(StringComparer.Ordinal);
			List<WorkflowSetIdContextFrame> contextStack = new List<WorkflowSetIdContextFrame>();
			bool messageModified = false;

			foreach (Segment segment in Message.Segments.Values)
			{
				string segmentHeader = segment.Header;
				int instanceIndex = GetNextCounterValue(abbreviationCounters, segmentHeader);

				if (!WorkflowSetIdScopeCatalog.HasRule(segmentHeader))
				{
					contextStack.Add(new WorkflowSetIdContextFrame(segmentHeader, instanceIndex));
					continue;
				}

				TrimContextStack(contextStack, WorkflowSetIdScopeCatalog.ResolveContextKeepCount(segmentHeader, contextStack));

				IReadOnlyList<int> setIdFieldLocations = FindSetIdFieldLocations(segment);
				if (setIdFieldLocations.Count > 0 &&
					WorkflowSetIdScopeCatalog.TryCreateScopeKey(segmentHeader, contextStack, out string scopeKey))
				{
					//load the segment's fields before editing them
					segment.Load();

					bool segmentModified = false;
					foreach (int fieldLocation in setIdFieldLocations)
					{
						if (segment.GetField(fieldLocation) is Field setIdField)
						{
							int setIdValue = GetNextCounterValue(scopedCounters, scopeKey);
							string setIdText = setIdValue.ToString();

							setIdField.SetTextQuietly(setIdText);
							workflowInstance.RecordTraceWorkflowSetIdSubstitution(segmentHeader, instanceIndex, fieldLocation, setIdText);
							segmentModified = true;
							messageModified = true;
						}
					}

					if (segmentModified)
					{
						segment.SetTextQuietly(segment.ToString());
					}
				}

				contextStack.Add(new WorkflowSetIdContextFrame(segmentHeader, instanceIndex));
			}

			if (!messageModified)
			{
				workflowInstance.RecordTraceRemainingWorkflowSetIds(Message.Text);
				return;
			}

			Message.BeginUpdate();
			try
			{
				Message.SetTextQuietly(Message.ToString());
			}
			finally
			{
				Message.EndUpdate();
			}

			workflowInstance.RecordTraceRemainingWorkflowSetIds(Message.Text);
		}

		private static IReadOnlyList<int> FindSetIdFieldLocations(Segment segment)
		{
			string[] fields = segment.SplitSegmentIntoFields(segment.Text);
			if (fields == null || fields.Length < 2)
			{
				return Array.Empty<int>();
			}

			List<int> locations = new List<int>();
			for (int index = 1; index < fields.Length; index++)
			{
				if (string.Equals(fields[index], WorkflowSetIdVariable, StringComparison.Ordinal))
				{
					locations.Add(index);
				}
			}

			return locations;
		}

		private static int GetNextCounterValue(IDictionary<string, int> counters, string key)
		{
			counters.TryGetValue(key, out int value);
			value++;
			counters[key] = value;
			return value;
		}

		private static void TrimContextStack(List<WorkflowSetIdContextFrame> contextStack, int keepCount)
		{
			while (contextStack.Count > keepCount)
			{
				contextStack.RemoveAt(contextStack.Count - 1);
			}
		}

		#endregion

		#region Message Inheritance

        public string ValidateWithHighlighters(string profileName)
        {
            var validationResult = MessageHighlighters.ValidationManager.Instance.GetValidationOutcome(this.Message, profileName);
            return Helpers.SerializeNewtonSoftJSONToString((object)validationResult, Newtonsoft.Json.TypeNameHandling.None);
        }

        public bool ValidatesWithHighlighters(string profileName)
        {
            var validationResult = MessageHighlighters.ValidationManager.Instance.GetValidationOutcome(this.Message, profileName);
            return validationResult.IsValid;
        }

        #endregion

    }
}
