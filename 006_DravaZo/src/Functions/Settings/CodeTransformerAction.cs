/*
 * Runs a user-written C# script as one transformer row. Prepare compiles the script once into a
 * delegate through CodeSender.GetScript. Process compiles lazily if needed, runs the delegate with
 * a context holding the workflow instance and its current activity instance, and then has an HL7
 * v2 current message reload from its internal parts. The row reads no from-value, so SetTheToValue
 * does nothing.
 */
using DravaZo.Functions.Senders;
using DravaZo.Integrations;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.Functions.Settings
{
	/// <summary>
	/// A transformer row that runs C# code against the workflow instance, compiled the same way as the Code
	/// activity (globals workflowInstance and activityInstance).
	/// </summary>
	[Serializable]
	[AiIgnore("FromPath")]
	[AiIgnore("FromSetting")]
	[AiIgnore("FromDirection")]
	[AiIgnore("FromType ")]
	public class CodeTransformerAction : TransformerAction
	{
		/// <summary>
		/// Not serialized, so a deserialized row starts with null and Process compiles on first
		/// use; MemberwiseClone in Clone gives the copy this same delegate.
		/// </summary>
		[NonSerialized]
		private ScriptRunner<string> runner;

		public string Code { get; set; }

		/// <summary>
		/// The code a Trace run executes in place of Code (restricted, without side effects).
		/// </summary>
		public string TraceCode { get; set; }

		[AiIgnore]
		public Guid TraceStepId { get; set; }

		public List<string> VariableNames { get; set; } = new List<string>();

		[JsonIgnore]
		public override string TransformerName => "Code";

		public override string ToString()
		{
			return "Code";
		}

		public override void Prepare(WorkflowInstance workflowInstance)
		{
			// Cleared first so that blank Code or a failed compile leaves no delegate from earlier
			// Code behind.
			runner = null;
			if (!string.IsNullOrWhiteSpace(Code))
			{
				try
				{
					runner = CodeSender.GetScript(Code).CreateDelegate();
				}
				catch (Exception ex)
				{
					// A compile error is wrapped with the compiler's message and kept as the inner
					// exception.
					throw new Exception("Couldn't compile custom code in transformer:\r\n" + ex.Message, ex);
				}
			}
		}

		public override void Process(WorkflowInstance workflowInstance)
		{
			if (string.IsNullOrWhiteSpace(Code))
				return;
			// Covers rows that were never prepared; if compiling fails, Prepare's exception
			// propagates and nothing runs.
			if (runner == null)
				Prepare(workflowInstance);

			var context = new CodeContext
			{
				workflowInstance = workflowInstance,
				activityInstance = workflowInstance.CurrentActivityInstance
			};
			try
			{
				// Blocks until the script finishes; the string the script returns is discarded.
				runner.Invoke(context).GetAwaiter().GetResult();
			}
			catch (Exception ex)
			{
				throw new Exception("Error executing transformer custom script code:\r\n" + ex.Message, ex);
			}
			(workflowInstance.CurrentActivityInstance?.Message as HL7V2MessageType)?.ReloadFromInternalMessageParts();
		}

		/// <summary>
		/// Empty because the script writes its own results and the overridden Process never calls
		/// this method.
		/// </summary>
		public override void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
		{
		}

		public override ITransformerAction Clone()
		{
			CodeTransformerAction action = (CodeTransformerAction)base.Clone();
			// Copies the list so that editing the clone's names leaves the original untouched;
			// every other field is shared through the base MemberwiseClone.
			action.VariableNames = VariableNames == null ? null : new List<string>(VariableNames);
			return action;
		}
	}
}
