/*
 * Defines one synchronous call that runs a restricted code step on its invocation input, with a
 * cancellation token, and returns a result.
 */
using System.Threading;

namespace IntegrationHost.Types
{
    public interface IWorkflowTraceRestrictedCodeExecutor
    {
        WorkflowTraceRestrictedCodeResult Execute(
            WorkflowTraceRestrictedCodeStep step,
            WorkflowTraceRestrictedCodeInvocation input,
            CancellationToken cancellationToken);
    }
}
