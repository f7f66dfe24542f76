/*
 * Appends one value to the message picked by ToSetting and ToDirection. An HL7 message receives
 * the value as a new segment, and a text message receives it as a new line. Any other message
 * type, or a missing message, is left unchanged. Setting either To property raises a change
 * notification.
 */
using DravaZo.Integrations;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings
{
	[Serializable]
	[AiIgnore("FromPath")]
	[AiIgnore("FromSetting")]
	[AiIgnore("FromDirection")]
	[AiIgnore("FromType ")]
	public class AppendLineTransformerAction : TransformerAction
	{
		#region constructors
		// Empty constructor
		public AppendLineTransformerAction() { }
		#endregion



		#region private variables
		private Guid toSetting;
		private MessageSourceDirection toDirection;
		#endregion // private variables

		#region public properties
		public override string ToString()
		{
			return "Append Line";
		}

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
		/// The message is looked up again on every call. The type checks run in order, so a message
		/// that implements both IHL7Message and ITextMessage is treated as HL7 and gets a segment,
		/// not a text line.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
		{
			IMessage aMessage = workflowInstance.GetMessage(ToSetting, ToDirection);
			if (aMessage != null)
			{
				if (aMessage is IHL7Message)
				{
                    ((IHL7Message)aMessage).AddSegment(fromValue);
				}
				else if (aMessage is ITextMessage)
				{
                    ((ITextMessage)aMessage).AppendLine (fromValue);
				}
			}
		}
		#endregion



		#region Nonserialized properties
		[JsonIgnore]
		public override string TransformerName { get { return "Append Line"; } }
		#endregion

		/// <summary>
		/// Prepare has nothing to set up, because SetTheToValue reads the target message itself
		/// each time it runs.
		/// </summary>
		public override void Prepare(WorkflowInstance workflowInstance) { }

	}
}
