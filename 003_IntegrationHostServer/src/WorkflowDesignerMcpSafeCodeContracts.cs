/*
 * Declares ports that compile safe-code source into a compilation result and resolve a dry-run
 * sample from its kind and a user-supplied sample.
 */
using IntegrationHost.Types;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpSafeCodePolicyCompiler
{
    WorkflowDesignerMcpSafeCodeCompilation Compile(
        string source,
        CancellationToken cancellationToken = default);
}

internal interface IWorkflowDesignerMcpSafeCodeSampleResolver
{
    string Resolve(WorkflowDesignerMcpDryRunSampleKind sampleKind, string userSample);
}
