using System;
using System.Diagnostics;
using DravaZo.Execution;

namespace DravaZo.Functions
{
	/// <summary>
	/// Serves as the base class for all DravaZo message types. Derivative message types
	/// can use and build upon the basic members and functions provided to formulate
	/// a very basic generic message type.
	/// 
	/// This class is only a wrapper for generically passing multiple message types, and as a basic way of identifying message types by the object at runtime.
	/// </summary>
	public abstract class FunctionMessage : DravaZo.Integrations.IMessage
	{
		#region Public Properties
		/// <summary>
		/// Holds the actual value of the HL7 or delimited message that is loaded into the message type instance.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		protected string _text = null;

		/// <summary>
		/// The message type options, which can be used to determine how messages should be processed (e.g. what segments should be removed, changed, etc)
		/// </summary>
		protected DravaZo.Workflow.MessageTypeOptions.IMessageTypeOptions _messageTypeOptions = null;

		/// <summary>
		/// Holds the Type of the HL7 or delimited message that is loaded into the message type instance.
		/// </summary>
		public abstract MessageTypes MessageType { get; }

		/// <summary>
		/// The message type options, which can be used to determine how messages should be processed (e.g. what segments should be removed, changed, etc)
		/// </summary>
		public abstract DravaZo.Workflow.MessageTypeOptions.IMessageTypeOptions MessageTypeOptions { get; }
		/// <summary>
		/// Find the value of something within the message 
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public abstract string GetValueAtPath(string path);

		/// <summary>
		/// Sets a value of something within the message using structure relative to what the message looks like stored	
		/// </summary>
		/// <param name="toPath"></param>
		/// <param name="fromValue"></param>
		public abstract void SetValueAtPath(string toPath, string fromValue);

		/// <summary>
		/// Sets a value of something within the message using raw structure relative to what the message looks like stored	
		/// </summary>
		/// <param name="toPath"></param>
		/// <param name="fromValue"></param>
		public abstract void SetStructureAtPath(string toPath, string fromValue);

		/// <summary>
		/// Defines whether the message is well formed or not.
		/// </summary>
		public abstract bool IsWellFormed { get; }

		/// <summary>
		/// Generates an ACK that is setup to reject the message, with the given rejectMessage value
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		public abstract DravaZo.Integrations.IMessage GenerateRejectMessage(DravaZo.Functions.Settings.IReceiverWithResponseSetting setting);

		/// <summary>
		/// Generates an ACK that is setup to reject the message, with the given rejectMessage value
		/// </summary>
		/// <param name="settting"></param>
		/// <returns></returns>
		public abstract DravaZo.Integrations.IMessage GenerateRejectMessage(string rejectMessage);

		/// <summary>
		/// Generates an ACK with an error
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		public abstract DravaZo.Integrations.IMessage GenerateErrorMessage(DravaZo.Functions.Settings.IReceiverWithResponseSetting setting);

		/// <summary>
		/// Generates an ACK with an error
		/// </summary>
		/// <param name="errorMessage"></param>
		/// <returns></returns>
		public abstract DravaZo.Integrations.IMessage GenerateErrorMessage(string errorMessage);

		/// <summary>
		/// Generates an ACK with an accepted message
		/// </summary>
		/// <param name="setting"></param>
		/// <returns></returns>
		public abstract DravaZo.Integrations.IMessage GenerateAcceptMessage(DravaZo.Functions.Settings.IReceiverWithResponseSetting setting);



		#endregion

		#region IHL7Message Members
		/// <summary>
		/// Sets the text of the message.
		/// </summary>
		/// <param name="text"></param>
		protected abstract void SetText(string text);
		#endregion

		#region Constructors

		/// <summary>
		/// This Message Type class implements IMessage and serves as a wrapper for the non-processed text.
		///
		/// It is not recommended to build a custom message type off this class, as it will contain most of the core
		/// workflow functions.
		/// </summary>
		/// <param name="text"></param>
		/// <param name="messageTypeOptions"></param>
		public FunctionMessage(string text, DravaZo.Workflow.MessageTypeOptions.IMessageTypeOptions messageTypeOptions)
		{
			// Check that the text length is within the allowed limits.
			WorkflowTraceRuntimePolicyContext.CheckTextLength((text?.Length ?? 0));

			this._text = text;
			_messageTypeOptions = messageTypeOptions;
		}

		#endregion

		#region IMessage Members

		/// <summary>
		/// Gets the current message text for access
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public virtual string Text
		{
			get
			{
				return this._text;
			}
		}



		/// <summary>
		/// Call the Dispose method to dispose of items in the message type.
		/// </summary>
		public virtual void Dispose() { }

		/// <summary>
		/// Call the ProcessVariables method to get variables in the message, and replace variables.
		/// </summary>
		public virtual void ProcessVariables(DravaZo.Integrations.IWorkflowInstance workflowInstance)
		{
			this.SetText(((WorkflowInstance)workflowInstance).ProcessVariables(Text));
		}

		void DravaZo.Integrations.IMessage.SetText(string text)
		{
			this.SetText(text);
		}

		#endregion

		#region Sender Access
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public WorkflowInstance WorkflowInstance { get; set; }
		#endregion

	}
}
