/*
 * Lets custom activities read and write the trace of the workflow execution they run in,
 * forwarding each record with the request and workflow instance captured at construction and
 * mapping activity trace levels to integration-host levels by numeric cast.
 */
using System;
using DravaZo.Integrations;

namespace DravaZo.Execution
{
    internal sealed class CustomActivityExecutionContextAdapter : ICustomActivityExecutionContext
    {
        private readonly WorkflowExecutionTraceContext traceContext;
        private readonly WorkflowRuntimeExecutionRequest request;
        private readonly WorkflowInstance workflowInstance;

        internal CustomActivityExecutionContextAdapter(
            WorkflowExecutionTraceContext traceContext,
            WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance)
        {
            this.traceContext = traceContext;
            this.request = request;
            this.workflowInstance = workflowInstance;
        }

        public string ExecutionId => traceContext.ExecutionId;

        /// <summary>
        /// The cast keeps the underlying number, so each activity level maps to the integration
        /// level with the same value.
        /// </summary>
        public CustomActivityExecutionTraceLevel TraceLevel => (CustomActivityExecutionTraceLevel)traceContext.Level;

        public Guid SettingId => request.SettingId;

        /// <summary>
        /// Any direction other than Inbound is reported as "outbound".
        /// </summary>
        public string Direction => request.Direction != WorkflowExecutionDirection.Inbound
            ? "outbound"
            : "inbound";

        public string Transport => request.Transport;

        public bool IsTraceEnabled(CustomActivityExecutionTraceLevel minimumLevel)
        {
            return traceContext.IsEnabled((IntegrationHost.Types.WorkflowExecutionTraceLevel)minimumLevel);
        }

        public void Trace(
            CustomActivityExecutionTraceLevel minimumLevel,
            string phase,
            string outcome,
            string detail = "")
        {
            var integrationLevel = (IntegrationHost.Types.WorkflowExecutionTraceLevel)minimumLevel;
            // Checking first skips building the record when the level is off; Record repeats the
            // same check.
            if (!traceContext.IsEnabled(integrationLevel))
                return;

            traceContext.Record(
                integrationLevel,
                request,
                workflowInstance,
                phase,
                outcome,
                detail);
        }
    }
}
