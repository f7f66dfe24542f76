/*
 * Lists the kinds of authoring item, covering mappings, variables and filters, numbered from one.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpAuthoringItemKind
    {
        Mapping = 1,
        SetVariable = 2,
        FieldPresenceFilter = 3,
        Filter = 4,
        FilterGroup = 5,
    }
}
