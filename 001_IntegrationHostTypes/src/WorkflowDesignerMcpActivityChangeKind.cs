/*
 * Numbers the kinds of activity change a designer receipt can record. Values are explicit from
 * one, so zero is no defined kind, and reordering members leaves their numbers unchanged; the
 * numbers themselves must not be reused.
 */
namespace IntegrationHost.Types
{
    // Grouped movement is not a distinct receipt kind. Its visible-root path
    // uses one atomic submission receipt for the complete explicit sequence.
    public enum WorkflowDesignerMcpActivityChangeKind
    {
        SetEnabled = 1,
        MoveAfter = 2,
        Delete = 3,
        ConfigureMllpSender = 4,
        ConfigureTimerReceiver = 5,
        ConfigureDicomSender = 6,
        AddMapping = 7,
        AddSetVariableFromField = 8,
        AddFieldPresenceFilter = 9,
        ConfigureDatabaseSenderConnectionReference = 10,
        DeleteAuthoringItem = 11,
        EditTemplate = 12,
        SetMessageType = 13,
        ChangeFormatter = 14,
        ConvertActivityType = 15,
        SetDraftNote = 16,
        AddFilter = 17,
        ConfigureActivityField = 18,
        ManageNamedTemplate = 19,
        ManageTransformer = 20,
        ManageFilter = 21
    }
}
