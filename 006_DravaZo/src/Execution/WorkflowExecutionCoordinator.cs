/*
 * Holds the request and result shapes and the coordinator that runs a workflow instance under a
 * shared trace context. A caller uses Begin to create or reuse the context, Execute to run the
 * operation, Retain and Complete to balance leases, and CreateResult to copy instance state into a
 * result. Execute moves the context onto a replacement instance if the operation returns one,
 * records and rethrows exceptions, and the context's first failure message survives until
 * Complete. Only the Complete call that releases the last lease records the final outcome and
 * detaches the context from its instance.
 */
using System;
using IntegrationHost.Types;

namespace DravaZo.Execution
{
    public sealed class WorkflowRuntimeExecutionRequest
    {
        public WorkflowExecutionDirection Direction { get; set; }

        public Guid SettingId { get; set; }

        /// <summary>
        /// Defaults to empty so records can copy it without a null check.
        /// </summary>
        public string Transport { get; set; } = string.Empty;

        public string SettingName { get; set; } = string.Empty;
    }

    public sealed class WorkflowRuntimeExecutionResult
    {
        public bool HasErrored { get; set; }

        public bool Filtered { get; set; }

        public string ErrorMessage { get; set; } = string.Empty;

        public bool HasResponse { get; set; }

        public string ResponseText { get; set; } = string.Empty;

        public string ExecutionId { get; set; } = string.Empty;
    }

    public sealed class WorkflowExecutionCoordinator
    {
        /// <summary>
        /// Returns null when tracing is off, so callers must accept a null context; Retain and
        /// Complete do.
        /// </summary>
        public WorkflowExecutionTraceContext Begin(
            WorkflowExecutionTraceConfiguration configuration,
            WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (workflowInstance == null)
            {
                throw new ArgumentNullException(nameof(workflowInstance));
            }

            if (configuration.Level == WorkflowExecutionTraceLevel.Off)
            {
                return null;
            }

            // A context already attached to the instance is returned as is, sharing its
            // ExecutionId, and no extra lease is taken here.
            var existingContext = workflowInstance.ExecutionTraceContext;
            if (existingContext != null)
            {
                return existingContext;
            }

            var context = new WorkflowExecutionTraceContext(configuration, request, workflowInstance);
            // Attaching before recording makes a nested Begin on the same instance find this
            // context.
            workflowInstance.ExecutionTraceContext = context;

            if (context.IsEnabled(WorkflowExecutionTraceLevel.Basic))
            {
                context.Record(
                    WorkflowExecutionTraceLevel.Basic,
                    request,
                    workflowInstance,
                    "execution.started",
                    "started");
            }

            return context;
        }

        public WorkflowRuntimeExecutionResult Execute(
            WorkflowExecutionTraceContext context,
            WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance,
            Func<WorkflowInstance> operation)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (workflowInstance == null)
            {
                throw new ArgumentNullException(nameof(workflowInstance));
            }

            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            try
            {
                var resultWorkflowInstance = operation();
                // A different returned instance means the operation replaced the workflow
                // instance, so the context follows it.
                if (resultWorkflowInstance != null &&
                    !ReferenceEquals(resultWorkflowInstance, workflowInstance))
                {
                    var rebound = context.TryRebind(workflowInstance, resultWorkflowInstance);
                    // TryRebind fails only when the replacement already carries another context;
                    // the conflict is recorded against the original instance.
                    if (!rebound && context.IsEnabled(WorkflowExecutionTraceLevel.Diagnostic))
                    {
                        context.Record(
                            WorkflowExecutionTraceLevel.Diagnostic,
                            request,
                            workflowInstance,
                            "trace.identity.conflict",
                            "ignored",
                            "Replacement workflow instance already has a different active trace context.");
                    }
                }

                // Falls back to the input instance when the operation returns null.
                return CreateResult(context, resultWorkflowInstance ?? workflowInstance);
            }
            catch (Exception ex)
            {
                // Stores the message only if none was stored earlier, so Complete reports the
                // first failure.
                context.MarkFailure(ex.Message);
                if (context.IsEnabled(WorkflowExecutionTraceLevel.Basic))
                {
                    context.Record(
                        WorkflowExecutionTraceLevel.Basic,
                        request,
                        workflowInstance,
                        "execution.failed",
                        "exception",
                        ex.Message);
                }

                // Rethrows with the original stack trace after tracing.
                throw;
            }
        }

        /// <summary>
        /// Runs the operation with no trace context, so the result has an empty ExecutionId.
        /// </summary>
        public WorkflowRuntimeExecutionResult ExecuteWithoutTrace(
            WorkflowInstance workflowInstance,
            Action operation)
        {
            if (workflowInstance == null)
            {
                throw new ArgumentNullException(nameof(workflowInstance));
            }

            if (operation == null)
            {
                throw new ArgumentNullException(nameof(operation));
            }

            operation();
            return CreateResult(null, workflowInstance);
        }

        public void Retain(WorkflowExecutionTraceContext context)
        {
            context?.Retain();
        }

        /// <summary>
        /// The context starts with one lease, so the final record needs one Complete per Retain
        /// plus one: Begin (1), Retain (2), Complete (1, returns early), Complete (0, records and
        /// detaches).
        /// </summary>
        public void Complete(
            WorkflowExecutionTraceContext context,
            WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance)
        {
            if (context == null || !context.Release())
            {
                return;
            }

            // After a successful rebind this is the replacement instance rather than the one
            // passed in.
            var finalWorkflowInstance = context.AttachedWorkflowInstance ?? workflowInstance;
            // A run counts as failed if the instance reports an error or an exception was marked
            // on the context.
            var failed = finalWorkflowInstance?.HasErrored == true ||
                !string.IsNullOrEmpty(context.FailureMessage);

            if (context.IsEnabled(WorkflowExecutionTraceLevel.Basic) &&
                request != null &&
                finalWorkflowInstance != null)
            {
                context.Record(
                    WorkflowExecutionTraceLevel.Basic,
                    request,
                    finalWorkflowInstance,
                    failed ? "execution.failed" : "execution.completed",
                    failed ? "failed" : "completed",
                    failed
                        ? finalWorkflowInstance.ErrorMessage ?? context.FailureMessage
                        : string.Empty);
            }

            // Runs whether or not a record was written, so the instance no longer points to this
            // context.
            context.Detach();
        }

        /// <summary>
        /// The instance must not be null because its members are read directly; a null context
        /// gives an empty ExecutionId.
        /// </summary>
        public WorkflowRuntimeExecutionResult CreateResult(
            WorkflowExecutionTraceContext context,
            WorkflowInstance workflowInstance)
        {
            return new WorkflowRuntimeExecutionResult
            {
                ExecutionId = context?.ExecutionId ?? string.Empty,
                HasErrored = workflowInstance.HasErrored,
                Filtered = workflowInstance.Filtered,
                ErrorMessage = workflowInstance.ErrorMessage ?? string.Empty,
                HasResponse = workflowInstance.ResponseMessage != null,
                ResponseText = workflowInstance.ResponseMessage?.Text ?? string.Empty
            };
        }
    }
}
