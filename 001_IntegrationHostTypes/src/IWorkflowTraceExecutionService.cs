/*
 * Defines one asynchronous call that turns a workflow trace request into a result and accepts a
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IntegrationHost.Types
{
    public interface IWorkflowTraceExecutionService
    {
        Task<WorkflowTraceExecutionResult> ExecuteAsync(
            WorkflowTraceExecutionRequest request,
            CancellationToken cancellationToken);
    }
}
