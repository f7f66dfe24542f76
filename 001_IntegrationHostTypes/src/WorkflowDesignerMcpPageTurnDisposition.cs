/*
 * Says what happens to a finished turn's changes, kept or undone; None is zero.
 */
namespace IntegrationHost.Types
{
    // Compatibility-facing disposition codes 0-2 remain stable while the
    // generic-call surface continues without incompatible schema revisions.
    public enum WorkflowDesignerMcpPageTurnDisposition
    {
        None = 0,
        Keep = 1,
        Undo = 2,
        Created = 3
    }
}
