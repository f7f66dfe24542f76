/*
 * Carries an undo or redo request from browser to caller, numbered from one so that zero is unset.
 */
namespace IntegrationHost.Types
{
    // Browser-to-caller history transport values. User-visible transcripts use
    // higher-level semantics instead of these settlement actions.
    public enum WorkflowDesignerMcpDraftHistoryAction
    {
        Undo = 1,
        Redo = 2
    }
}
