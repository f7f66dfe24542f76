/*
 * Serves as a base for receivers and adds execution tracing around delivering a received message.
 * BeginReceiverExecutionTrace reuses the workflow instance's trace context or starts a new one,
 * InvokeMessageReceived runs the handler inside the manager's traced operation, and
 * CompleteReceiverExecutionTrace closes the trace only if Begin created it. The expected order is
 * Begin, then Invoke, then Complete, passing along the request and the ownsTraceContext flag.
 * GetNext wraps the subclass's FunctionGetNext, sets the status and reports errors.
 */
using DravaZo.Execution;

namespace DravaZo.Functions.Receivers
{
	public abstract class Receiver : FunctionProvider, IReceiver, IFunctionProvider
	{
		public bool Finished { get; set; }

		public bool Pending { get; set; }

		public abstract event MessageReceivedEventHandler MessageReceived;

		/// <summary>
		/// With an existing context, it builds a checkpoint request and leaves ownsTraceContext
		/// false. With tracing Off, it returns null for both so Invoke calls the handler untraced.
		/// Otherwise it starts and owns a new trace.
		/// </summary>
		protected WorkflowExecutionTraceContext BeginReceiverExecutionTrace(WorkflowInstance workflowInstance, out WorkflowRuntimeExecutionRequest executionRequest, out bool ownsTraceContext)
		{
			WorkflowExecutionTraceContext executionTraceContext = workflowInstance.ExecutionTraceContext;
			ownsTraceContext = false;
			if (executionTraceContext != null)
			{
				executionRequest = SendReceiveManager.CreateTraceCheckpointRequest(executionTraceContext, baseSetting);
				RecordReceiverTransportBoundary(executionTraceContext, executionRequest, workflowInstance);
				return executionTraceContext;
			}
			DravaZo.Execution.WorkflowExecutionTraceConfiguration executionTraceConfiguration = Manager.ExecutionTraceConfiguration;
			if (executionTraceConfiguration.Level == IntegrationHost.Types.WorkflowExecutionTraceLevel.Off)
			{
				executionRequest = null;
				return null;
			}
			executionRequest = SendReceiveManager.CreateExecutionRequest(baseSetting, WorkflowExecutionDirection.Inbound);
			executionTraceContext = Manager.BeginWorkflowExecutionTrace(executionTraceConfiguration, executionRequest, workflowInstance);
			ownsTraceContext = true;
			RecordReceiverTransportBoundary(executionTraceContext, executionRequest, workflowInstance);
			return executionTraceContext;
		}

		private static void RecordReceiverTransportBoundary(WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest, WorkflowInstance workflowInstance)
		{
			// The transport boundary is recorded only at the Detailed level.
			if (traceContext.IsEnabled(IntegrationHost.Types.WorkflowExecutionTraceLevel.Detailed))
			{
				traceContext.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Detailed, executionRequest, workflowInstance, "transport.operation.completed", "received");
			}
		}

		/// <summary>
		/// A lambda cannot capture a ref parameter, so the instance is copied to a local, passed by
		/// ref to the handler, and any replacement is written back to the caller.
		/// </summary>
		protected void InvokeMessageReceived(MessageReceivedEventHandler handler, ref WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
		{
			if (handler == null)
			{
				return;
			}
			if (traceContext == null)
			{
				handler(this, ref workflowInstance);
				return;
			}
			WorkflowInstance callbackWorkflowInstance = workflowInstance;
			Manager.ExecuteWorkflowOperation(traceContext, executionRequest, workflowInstance, delegate
			{
				handler(this, ref callbackWorkflowInstance);
				return callbackWorkflowInstance;
			});
			workflowInstance = callbackWorkflowInstance;
		}

		/// <summary>
		/// A borrowed context is left for its owner to complete.
		/// </summary>
		protected void CompleteReceiverExecutionTrace(WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest, WorkflowInstance workflowInstance, bool ownsTraceContext)
		{
			if (ownsTraceContext)
			{
				Manager.CompleteWorkflowExecutionTrace(traceContext, executionRequest, workflowInstance);
			}
		}

		public void GetNext(WorkflowInstance workflowInstance)
		{
			try
			{
				FunctionGetNext(workflowInstance);
				// Status becomes Processing only when FunctionGetNext does not throw.
				Status = FunctionProviderStatuses.Processing;
			}
			catch (System.Exception ex)
			{
				Errored(workflowInstance, ex);
			}
			finally
			{
				// Work on a thread named QueueThreadWorker is not added to
				// FunctionsProcessedForCurrentMessage; on other threads it is added even after an
				// error.
				if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker")
				{
					Manager.FunctionsProcessedForCurrentMessage.Add(this);
				}
			}
		}
		protected abstract void FunctionGetNext(WorkflowInstance workflowInstance);
	}
}
