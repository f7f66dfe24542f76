/*
 * Receives workflow execution trace events one at a time through Write.
 */
using IntegrationHost.Types;

namespace DravaZo.Execution;

public interface IWorkflowExecutionTraceSink
{
    void Write(WorkflowExecutionTraceEvent traceEvent);
}
