/*
 * Lists global variable definitions and checks a workflow variable name for a collision with a
 * runtime-set variable.
 */
using IntegrationHost.Types;

namespace IntegrationHost.Server;

public interface IWorkflowDesignerMcpGlobalVariableCatalogSource
{
    IReadOnlyList<WorkflowDesignerMcpGlobalVariableSourceDefinition> GetDefinitions();

    bool HasRuntimeSetVariableNameCollision(string referenceableWorkflowVariableName);
}
