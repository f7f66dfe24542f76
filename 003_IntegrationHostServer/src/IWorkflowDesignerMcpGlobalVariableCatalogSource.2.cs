/*
 * Supplies global variable definitions as a read-only list, and reports whether a referenceable
 * workflow variable name collides with a runtime-set variable name.
 */
using IntegrationHost.Types;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

public interface IWorkflowDesignerMcpGlobalVariableCatalogSource
{
  IReadOnlyList<WorkflowDesignerMcpGlobalVariableSourceDefinition> GetDefinitions();

  bool HasRuntimeSetVariableNameCollision(string referenceableWorkflowVariableName);
}
