/*
 * Produces a sample string from a dry-run sample kind and a user-supplied sample.
 */
using IntegrationHost.Types;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpSafeCodeSampleResolver
{
  string Resolve(WorkflowDesignerMcpDryRunSampleKind sampleKind, string userSample);
}
