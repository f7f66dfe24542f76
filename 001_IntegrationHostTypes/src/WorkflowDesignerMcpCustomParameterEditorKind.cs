/*
 * Lists editor kinds for custom parameters; None is zero, so an unset kind means no editor.
 */
namespace IntegrationHost.Types
{
    // Sanitized editor kinds shared by every built-in activity family.
    public enum WorkflowDesignerMcpCustomParameterEditorKind
    {
        None = 0,
        Text = 1,
        Combo = 2,
        Checkbox = 3,
        Integer = 4
    }
}
