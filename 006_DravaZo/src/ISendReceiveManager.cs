/*
 * Runs workflows on top of IFunctionHost: it processes activities, filters, senders and
 * transformers, executes received messages and operations, and manages execution tracing.
 * BeginWorkflowExecutionTrace returns a trace context. That context is then passed to
 * RetainWorkflowExecutionTrace, to CompleteWorkflowExecutionTrace and to the context overload of
 * ExecuteWorkflowOperation.
 */
using DravaZo;
using DravaZo.Execution;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using System;
using System.Collections.Generic;

namespace DravaZo
{
    public interface ISendReceiveManager : IFunctionHost
    {
        DocumentManager DocumentManager { get; set; }

        void ProcessActivities(List<Guid> activities, WorkflowInstance workflowInstance);

        /// <summary>
        /// Filters and transformers are passed as a Guid, matching ISettingWithFilters.Filters and
        /// ISettingWithTransformers.Transformers; both methods return a bool.
        /// </summary>
        bool ProcessFilters(Guid filters, WorkflowInstance workflowInstance );

        void ProcessSender(ISenderSetting senderSetting, WorkflowInstance workflowInstance);

        bool ProcessTransformers(Guid transformerId, WorkflowInstance workflowInstance);

        IWorkflowExecutionTraceSink ExecutionTraceSink { get; set; }

        WorkflowExecutionTraceConfiguration ExecutionTraceConfiguration { get; }

        /// <summary>
        /// capacity is 4096 when the argument is omitted.
        /// </summary>
        void ConfigureExecutionTracing(IntegrationHost.Types.WorkflowExecutionTraceLevel level, IWorkflowExecutionTraceSink sink, int capacity = 4096);

        /// <summary>
        /// Returns a bool, which callers need to check.
        /// </summary>
        bool WaitForExecutionTraceDrain(TimeSpan timeout);

        WorkflowExecutionTraceContext BeginWorkflowExecutionTrace(WorkflowExecutionTraceConfiguration configuration, WorkflowRuntimeExecutionRequest request, WorkflowInstance workflowInstance);

        void RetainWorkflowExecutionTrace(WorkflowExecutionTraceContext context);

        void CompleteWorkflowExecutionTrace(WorkflowExecutionTraceContext context, WorkflowRuntimeExecutionRequest request, WorkflowInstance workflowInstance);

        WorkflowRuntimeExecutionResult ExecuteReceivedMessage(IReceiverSetting receiverSetting, WorkflowInstance workflowInstance);

        /// <summary>
        /// This overload takes no trace context and an Action; the other takes a context and a Func
        /// that returns the workflow instance.
        /// </summary>
        WorkflowRuntimeExecutionResult ExecuteWorkflowOperation(WorkflowRuntimeExecutionRequest request, WorkflowInstance workflowInstance, Action operation);

        WorkflowRuntimeExecutionResult ExecuteWorkflowOperation(WorkflowExecutionTraceContext context, WorkflowRuntimeExecutionRequest request, WorkflowInstance workflowInstance, Func<WorkflowInstance> operation);

        void RaiseMessageReceived(Message ack);

        void SendMessage(ISenderSetting senderSetting, WorkflowInstance workflowInstance);

        void StopReceiving();

        bool StopWorkflowRequestedByWorkflow { get; set; }
    }
}
