/*
 * Compiles a configured C# snippet into a Roslyn script delegate during preparation and runs it
 * for each message. Each run receives a CodeContext carrying the workflow instance and the current
 * activity instance. The delegate is kept in runner, so FunctionPrepare must have run with the
 * setting enabled before SendAndReturnResponse invokes it. When a response is configured, the
 * response message is created before the script runs, so the script can change it through the
 * activity instance. Progress and outcome are recorded through MessageLogger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using System.Data.SqlClient;
using System.Data.Odbc;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using DravaZo.Integrations;
using DravaZo.Integrations.CodeTemplates;
using DravaZo.Execution;

namespace DravaZo.Functions.Senders
{
	public class CodeSender : Sender
	{
		/// <summary>
		/// Compiled script delegate, set once by FunctionPrepare and reused for every send; it
		/// stays null when the setting is disabled.
		/// </summary>
		private ScriptRunner<string> runner;
		public CodeSender(): base()
		{

		}

		public virtual ICodeSenderSetting Setting
		{
			get
			{
				return (ICodeSenderSetting)this.baseSetting;
			}
		}

		/// <summary>
		/// Any compilation error is rewrapped with a message naming the custom code, and the
		/// original is kept as the inner exception.
		/// </summary>
		protected override void FunctionPrepare(WorkflowInstance workflowInstance)
		{
			try
			{
				if (!Setting.Disabled)
				{
					Script<string> script = GetScript(Setting.Code);
					runner = script.CreateDelegate();
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Couldn't compile custom code in activity:\r\n" + ex.Message, ex);
			}
		}

		/// <summary>
		/// Builds a script returning string without compiling it, using CodeContext as the globals
		/// type so the snippet sees CodeContext members as top-level names. The runtime policy
		/// check runs first and can refuse compilation before any options are built.
		/// </summary>
		static public Script<string> GetScript(string code)
		{
			WorkflowTraceRuntimePolicyContext.RejectExternalAccess("runtime C# compilation");
			ScriptOptions scriptOptions = ScriptOptions.Default
				.WithReferences(new Assembly[] { typeof(IHL7Message).Assembly, typeof(System.Data.SqlClient.SqlCommand).Assembly, typeof(OdbcConnection).Assembly, typeof(Microsoft.Data.SqlClient.SqlConnection).Assembly, typeof(JsonConvert).Assembly })
				.WithImports("DravaZo.Integrations", "DravaZo.BaseTypes", "DravaZo.Integrations.CodeTemplates", "System", "System.Collections.Generic", "System.Linq", "System.Text", "System.Data.SqlClient", "System.Data.Odbc", "Microsoft.Data.SqlClient")
				.WithEmitDebugInformation(true);
			scriptOptions = AddCustomLibraryReferences(scriptOptions);
			Script<string> script = null;
			// A snippet containing a #r directive and a quoted path ending in \System.Data.dll
			// gets a smaller option set. It has only the IHL7Message assembly plus custom library
			// references, with no SqlClient, Odbc or Newtonsoft.Json references or imports. The
			// scriptOptions built above are not used on this path.
			if (code.Contains("#r") && code.Contains("\\System.Data.dll\""))
			{

				script = CSharpScript.Create<string>(
					code,
					AddCustomLibraryReferences(ScriptOptions.Default
						.WithReferences(new Assembly[] { typeof(IHL7Message).Assembly })
						.WithImports("DravaZo.Integrations", "DravaZo.BaseTypes", "DravaZo.Integrations.CodeTemplates", "System", "System.Collections.Generic", "System.Linq", "System.Text")
						.WithEmitDebugInformation(true)),
					typeof(CodeContext));
			}
			else
			{
				script = CSharpScript.Create<string>(
					code,
					scriptOptions,
					typeof(CodeContext));
			}
			return script;
		}

		/// <summary>
		/// Adds each assembly from GetCustomLibraryAssemblies, which returns an empty sequence, so
		/// the options come back with no added references.
		/// </summary>
		private static ScriptOptions AddCustomLibraryReferences(ScriptOptions options)
		{
			foreach (Assembly assembly in GetCustomLibraryAssemblies())
				options = options.AddReferences(assembly);

			return options;
		}

		private static IEnumerable<Assembly> GetCustomLibraryAssemblies()
		{
			return Enumerable.Empty<Assembly>();
		}

		private static string GetCustomLibrariesPath()
		{
			string baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			if (string.IsNullOrWhiteSpace(baseDirectory))
				baseDirectory = AppContext.BaseDirectory;

			return Path.Combine(baseDirectory, "Custom Libraries");
		}

		private static string GetAssemblyLocation(Assembly assembly)
		{
			try
			{
				return assembly?.Location ?? string.Empty;
			}
			catch (NotSupportedException)
			{
				return string.Empty;
			}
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
		/// Simulated traces are refused before anything is logged or run. Events are logged in this
		/// order: Processing/Sent with the incoming text, then Completed/Response, then a final
		/// Completed/Sent with empty text. The last two are skipped if the script faults.
		/// </summary>
		protected void SendAndReturnResponse(WorkflowInstance workflowInstance)
		{
			if (workflowInstance.IsSimulationOnlyTrace)
				throw new WorkflowTracePolicyException("Runtime C# execution is unavailable in simulated Trace.");
			if (Setting == null)
				throw new NullReferenceException("Send connection setting must be provided,");

			MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));
			try
			{
				if (this.Setting.UseResponse)
				{
					// With Auto, an empty template yields an empty message of Setting.MessageType,
					// and a non-empty template lets its own text decide the type. Any other
					// response type builds the template as that type.
					if (this.Setting.ResponseMessageType == MessageTypes.Auto)
					{
						if (string.IsNullOrWhiteSpace(Setting.ResponseMessageTemplate))
							((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage("", Setting.MessageType, Setting.MessageTypeOptions);
						else
							((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessageDeterminedFromText(Setting.ResponseMessageTemplate, Setting.MessageTypeOptions);
					}
					else
						((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage = FunctionHelpers.GetFunctionMessage(Setting.ResponseMessageTemplate, Setting.ResponseMessageType, Setting.MessageTypeOptions);
				}

				CodeContext context = new CodeContext()
				{
					workflowInstance = workflowInstance,
					activityInstance = workflowInstance.CurrentActivityInstance
				};
				Task<string> result = runner.Invoke(context);
				// Waiting on a continuation instead of on result itself lets the script finish
				// without Wait throwing an AggregateException, so the Faulted status and inner
				// exception can be examined below.
				result.ContinueWith(t => { }).Wait();
				if (result.Status == TaskStatus.Faulted)
				{
					if (result.Exception.InnerException != null)
					{
						string strace = result.Exception.InnerException.StackTrace;
						// Cuts the trace at the first end-of-stack-trace marker, keeping only the
						// frames before it.
						if (strace.Contains("--- End of stack trace"))
							strace = strace.Substring(0, strace.IndexOf("--- End of stack trace"));
						throw new Exception("Error executing activities custom script code:\r\n" + result.Exception.InnerException.Message + "\r\n\r\nStack Trace\r\n" + strace, result.Exception.InnerException);
					}
					else
						throw new Exception("Executing activities custom script code errored:\r\n" + result.Exception.Message, result.Exception);
				}

				// HL7V2 message provider modifies the raw string source but entire messge property on the IHL7Message interface is never being set
				var hl7message = ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage as HL7V2MessageType;
				// Rebuilds an HL7 v2 response from its parts after the script may have edited
				// them; other or null responses are left alone.
				hl7message?.ReloadFromInternalMessageParts();

				if (Setting.UseResponse)
					MessageLogger.Instance.AddMessage(new MessageEvent(((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage == null ? "Code Executed Successfully" : ((ActivityInstance)workflowInstance.CurrentActivityInstance).ResponseMessage.Text, workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Response));
				else
					MessageLogger.Instance.AddMessage(new MessageEvent("Code Executed Successfully", workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Response));
			}
			catch (Exception)
			{

				throw;
			}
			MessageLogger.Instance.AddMessage(new MessageEvent("", workflowInstance, Setting.Id, LogItemStatus.Completed, LogItemDataType.Sent));
		}
	}
}
