/*
 * Lists the formatter operations a user can request, numbered from one; values outside 1-3 are not
 * public actions.
 */
namespace IntegrationHost.Types
{
    // User-selectable formatter operation. RemoveOnly is derived privately from
    // Apply after a binding or transform was removed, and is never requested
    // as a public action or exposed as a compatibility pending-kind code.
    public enum WorkflowDesignerMcpFormatterAction
    {
        Apply = 1,
        Replace = 2,
        Remove = 3
    }
}
