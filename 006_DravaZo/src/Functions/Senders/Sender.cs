/*
 * Base class for outbound activities: Send calls FunctionSend, which wraps the subclass's
 * FunctionSendCore in workflow execution tracing, and then marks the provider as Processing. If
 * the instance already carries a trace context, the send is recorded as a checkpoint inside it.
 * Otherwise a new trace is started here and completed in a finally block, unless tracing is
 * configured Off, in which case FunctionSendCore runs directly with null trace arguments. The
 * traced outcome comes from workflowInstance.HasErrored, because subclasses can report failures
 * through Errored without throwing; exceptions that do escape are traced, rethrown, and turned
 * into an Errored call by Send.
 */
namespace DravaZo.Functions.Senders
{
    using System;
    using DravaZo.Execution;
    using DravaZo.Functions.Activities;
    using IntegrationHost.Types;

    /// <summary>
    /// Base sender for outgoing messages.
    /// </summary>
    public abstract class Sender : Activity, ISender, IFunctionProvider
    {

        /// <summary>
        /// Implementations must accept a null traceContext and executionRequest, which are passed
        /// when tracing is Off.
        /// </summary>
        protected abstract void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest);

        /// <summary>
        /// Runs the outbound portion of the setting flow and its error handling.
        /// </summary>
        protected void FunctionSend(WorkflowInstance workflowInstance)
        {
            var traceContext = workflowInstance.ExecutionTraceContext;
            WorkflowRuntimeExecutionRequest executionRequest;
            // True only when this method starts the trace, so only then does FunctionSendWithTrace
            // complete it.
            bool ownsTraceContext = false;

            if (traceContext == null)
            {
                var traceConfiguration = Manager.ExecutionTraceConfiguration;
                // Off bypasses ExecuteWorkflowOperation and every trace record, calling the core
                // send directly.
                if (traceConfiguration.Level == WorkflowExecutionTraceLevel.Off)
                {
                    this.FunctionSendCore(workflowInstance, null, null);
                    return;
                }

                executionRequest = SendReceiveManager.CreateExecutionRequest(
                    this.baseSetting,
                    WorkflowExecutionDirection.Outbound);

                traceContext = Manager.BeginWorkflowExecutionTrace(
                    traceConfiguration,
                    executionRequest,
                    workflowInstance);
                ownsTraceContext = true;
            }
            else
            {
                // Nested case: the existing trace is reused with a checkpoint request, and
                // completing it is left to whoever began it.
                executionRequest = SendReceiveManager.CreateTraceCheckpointRequest(
                    traceContext,
                    this.baseSetting);
            }

            this.FunctionSendWithTrace(workflowInstance, traceContext, executionRequest, ownsTraceContext);
        }

        /// <summary>
        /// Runs the outbound function flow inside the supplied trace context.
        /// </summary>
        private void FunctionSendWithTrace(
            WorkflowInstance workflowInstance,
            WorkflowExecutionTraceContext traceContext,
            WorkflowRuntimeExecutionRequest executionRequest,
            bool ownsTraceContext)
        {
            try
            {
                Manager.ExecuteWorkflowOperation(
                    traceContext,
                    executionRequest,
                    workflowInstance,
                    () =>
                    {
                        if (traceContext.IsEnabled(WorkflowExecutionTraceLevel.Standard))
                        {
                            traceContext.Record(
                                WorkflowExecutionTraceLevel.Standard,
                                executionRequest,
                                workflowInstance,
                                "outbound.intent",
                                "started",
                                this.baseSetting?.Name ?? string.Empty);
                        }

                        if (traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                        {
                            traceContext.Record(
                                WorkflowExecutionTraceLevel.Verbose,
                                executionRequest,
                                workflowInstance,
                                "transport.operation.started",
                                "started");
                        }

                        try
                        {
                            this.FunctionSendCore(workflowInstance, traceContext, executionRequest);

                            // Failures reported through Errored do not throw, so success or
                            // failure is read from HasErrored after the core call returns.
                            var hasError = workflowInstance.HasErrored;
                            if (traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                            {
                                traceContext.Record(
                                    WorkflowExecutionTraceLevel.Verbose,
                                    executionRequest,
                                    workflowInstance,
                                    hasError ? "transport.operation.failed" : "transport.operation.completed",
                                    hasError ? "failed" : "completed",
                                    hasError ? workflowInstance.ErrorMessage ?? string.Empty : string.Empty);
                            }

                            if (traceContext.IsEnabled(WorkflowExecutionTraceLevel.Standard))
                            {
                                traceContext.Record(
                                    WorkflowExecutionTraceLevel.Standard,
                                    executionRequest,
                                    workflowInstance,
                                    hasError ? "outbound.failed" : "outbound.completed",
                                    hasError ? "failed" : "completed",
                                    hasError ? workflowInstance.ErrorMessage ?? string.Empty : string.Empty);

                                // Looks for the reply where the subclass stored it; the
                                // Activities.Count check covers an instance with no activities.
                                var hasReplyEvidence = this.baseSetting is Settings.IEditorSendingBehaviourSetting
                                    ? workflowInstance.ResponseMessage != null
                                    : workflowInstance.Activities.Count > 0 && workflowInstance.CurrentActivityInstance?.ResponseMessage != null;

                                if (hasReplyEvidence)
                                {
                                    traceContext.Record(
                                        WorkflowExecutionTraceLevel.Standard,
                                        executionRequest,
                                        workflowInstance,
                                        "response.received",
                                        "received");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (traceContext.IsEnabled(WorkflowExecutionTraceLevel.Verbose))
                            {
                                traceContext.Record(
                                    WorkflowExecutionTraceLevel.Verbose,
                                    executionRequest,
                                    workflowInstance,
                                    "transport.operation.failed",
                                    "exception",
                                    ex.Message);
                            }

                            if (traceContext.IsEnabled(WorkflowExecutionTraceLevel.Standard))
                            {
                                traceContext.Record(
                                    WorkflowExecutionTraceLevel.Standard,
                                    executionRequest,
                                    workflowInstance,
                                    "outbound.failed",
                                    "exception",
                                    ex.Message);
                            }

                            // Rethrown after tracing so that Send's catch can mark the instance
                            // errored.
                            throw;
                        }

                        return workflowInstance;
                    });
            }
            finally
            {
                // The finally block closes a trace started here whether the operation succeeds or
                // throws.
                if (ownsTraceContext)
                {
                    Manager.CompleteWorkflowExecutionTrace(
                        traceContext,
                        traceContext.RootRequest,
                        workflowInstance);
                }
            }
        }

        public void Send(WorkflowInstance workflowInstance)
        {
            try
            {
                this.FunctionSend(workflowInstance);
                // Reached whenever FunctionSend returns without throwing, including sends that
                // reported an error through Errored.
                this.Status = FunctionProviderStatuses.Processing;
                // Sends on a thread named QueueThreadWorker are not added to the current message's
                // list of processed functions.
                if (System.Threading.Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception ex)
            {
                // Any escaping exception becomes an Errored call whose message starts with "Error
                // sending."; nothing is rethrown to the caller.
                this.Errored(workflowInstance, "Error sending." + ex.Message, ex);
                return;
            }
        }
    }
}
