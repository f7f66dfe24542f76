/*
 * Writes a value into a path of a chosen message. SetTheToValue first formats the incoming value
 * with Variable.ProcessFormat. It then writes the value at ToPath in the message found by
 * ToSetting and ToDirection, either as an escaped value or as raw structure, depending on
 * AllowMessageStructureToChange. XML targets get a namespace manager built from ToNamespaces
 * before the write. Highlight adds the target path to the base search, and ToString renders the
 * mapping as "target <- source".
 */
using DravaZo.Integrations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace DravaZo.Functions.Settings
{
	[Serializable]
    [AiDescription("Maps or binds values from a source in another message, or variable, into the current activity at the location specified. Represents the Map or Mapping or Bind actions")]
	public class CreateMappingTransformerAction : TransformerActionWithFormatting
	{

		#region constructors
		/// <summary>
		/// Default constructor
		/// </summary>
		public CreateMappingTransformerAction() { }

       #endregion

		#region private variables
		private MessageTypes toType;
		private string toPath;
		/// <summary>
		/// Defaults to false, so a new mapping escapes delimiters in the value instead of reshaping
		/// the message.
		/// </summary>
		private bool allowMessageStructureToChange = false;
		private Guid toSetting;
		private MessageSourceDirection toDirection;
		#endregion

		#region public properties

		[AiDescription("Specifies the mechanism used to resolve the ToPath. Must be one of 9 ,10, 11, or 12. These represent 9=HL7V2Path, 10=XPath, 11=CSVPath, 12=JSONPath.  Mapping cannot update Binary or Text messages." +
			"\r\nExamples: If the message current activities message type is HL7, then the value should be '9'")]
		public MessageTypes ToType
		{
			get
			{
				return toType;
			}
			set
			{
				toType = value;
				NotifyPropertyChanged("ToType");
			}
		}

        [Description("The location in the activities message where data will be updated. The path must be in the format of the activities ToType. Mapping cannot update Variables" +
            "\r\nExamples:" +
            "\r\nif ToType=HL7Path then 'PID-5.1.1' is a good ToPath while  '${PatientName}' is a bad one.")]
        public string ToPath
		{
			get
			{
				return toPath;
			}
			set
			{
				toPath = value;
				NotifyPropertyChanged("ToPath");
			}
		}

		[DefaultValue(false)]
		[Description("If false, the data will automatically encoded for the current message type, e.g. HL7 'Corner of Hight & Main street' would become 'Corner of Hight \\\\T\\\\ Main street.'  " +
			"If true, the text would remain unaltered, but the ampersand would alter the HL7 structure, creating an additional component in that field. It is, therefore, undesirable to set this to true unless you explicitly require the alteration of the message structure. " +
			"e.g. HL7-PID-5 is set to \"Stanley^Jim\", which would create Stanley in PID-5.1 and Jim in PID-5.2.")]
		public bool AllowMessageStructureToChange
		{
			get
			{
				return allowMessageStructureToChange;
			}
			set
			{
				allowMessageStructureToChange = value;
				NotifyPropertyChanged("AllowMessageStructureToChange");
			}
		}

		[AiDescription("Must be the ID of the containing activity")]
		public Guid ToSetting
		{
			get
			{
				return toSetting;
			}
			set
			{
				toSetting = value;
				NotifyPropertyChanged("ToSetting");
			}
		}

		[AiDescription("Must be either 0 or 1: This represents 0=inbound, 1=outbound. " +
			"\r\nIf the ToSetting is a Sender ToDirection must be 1 as we can only update the value being sent, not the result" +
			"\r\nIf the ToSetting is a Reciever ToDirection must be 1 as we can only update the value being sent, not the received message\r\n")]
		public MessageSourceDirection ToDirection
		{
			get
			{
				return toDirection;
			}
			set
			{
				toDirection = value;
				NotifyPropertyChanged("ToDirection");
			}
		}

		/// <summary>
		/// Not initialised here, so it stays null unless it is set or deserialised. It is passed to
		/// CreateNamespaceManager only for XML targets.
		/// </summary>
		public Dictionary<string, string> ToNamespaces { get; set; }

		#endregion

		#region Nonserialized properties
		[AiIgnore]
		[Newtonsoft.Json.JsonIgnore]
		public override string TransformerName { get { return "Create mapping between messages"; } }
		#endregion

		public override string ToString()
		{
			// For example, ToPath "PID-5.1.1" with ToType HL7V2 and FromPath "PID-5" with FromType
			// HL7V2 gives "PID-5.1.1 (HL7V2) <- PID-5 (HL7V2)" followed by the FromSetting Guid.
			// An enum value with no defined name gives empty parentheses.
			return $"{ToPath} ({Enum.GetName(typeof(MessageTypes), ToType)}) <- {FromPath} ({Enum.GetName(typeof(MessageTypes), FromType)}) {FromSetting.ToString()}";
		}

		/// <summary>
		/// Empty text clears the highlight and returns before the base search runs. The target path
		/// is tested only when the base class found no match in the source. It reads the backing
		/// fields, which hold the same values as ToSetting and ToDirection.
		/// </summary>
		public override void Highlight(string text, MessageSourceDirection direction, Guid setting)
		{
			if (string.IsNullOrEmpty(text))
			{
				IsHighlighted = false;
				return;
			}
			base.Highlight(text, direction, setting);
			if (IsHighlighted == false)
			{
				IsHighlighted = HighlightTextValue(ToPath, toSetting, toDirection, text, direction, setting);
			}
		}

		/// <summary>
		/// Formatting happens before the lookup, so it runs even when no message is found. A
		/// missing target message is skipped without an error.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
		{
			fromValue = Variable.ProcessFormat(fromValue, this);
			IMessage aMessage = workflowInstance.GetMessage(ToSetting, ToDirection);
			if (aMessage != null)
			{
				XMLMessage xmlMessage = aMessage as XMLMessage;
				if (xmlMessage != null)
				{
					// The manager is rebuilt from this action's ToNamespaces on every call, before
					// the write, so the write uses this mapping's namespace map and not one left
					// over from an earlier action.
					xmlMessage.CreateNamespaceManager(ToNamespaces);
				}
				// As the AllowMessageStructureToChange description explains, SetValueAtPath
				// encodes the value for the message type. SetStructureAtPath keeps delimiters, so
				// "Stanley^Jim" written to PID-5 fills two components.
				if (AllowMessageStructureToChange) aMessage.SetStructureAtPath(ToPath, fromValue);
				else aMessage.SetValueAtPath(ToPath, fromValue);
			}
		}
	}
}
