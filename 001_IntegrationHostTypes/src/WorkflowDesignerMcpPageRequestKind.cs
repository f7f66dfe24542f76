/*
 * Numbers every request kind a designer page handles, from turn control and inspection through a
 * Prepare kind for each authoring change to draft undo and redo. Numbers run 0-39 without gaps in
 * declared order, and BeginTurn is zero, so an unset kind reads as BeginTurn.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpPageRequestKind
    {
        BeginTurn = 0,
        CompleteTurn = 1,
        CancelTurn = 2,
        PauseTurn = 3,
        GetPageStatus = 4,
        Inspect = 5,
        Validate = 6,
        GetGlobalVariableCatalog = 7,
        InspectForAuthoring = 8,
        PrepareActivityCreate = 9,
        PrepareActivityEnabled = 10,
        PrepareActivityMoveAfter = 11,
        PrepareActivityDelete = 12,
        PrepareMllpSenderConfiguration = 13,
        PrepareTimerReceiverConfiguration = 14,
        PrepareDicomSenderConfiguration = 15,
        /// <summary>
        /// Prepare kinds do not form one unbroken range, since ApplyAuthorizedMutation at 16 and
        /// Trace at 21 sit among them, so a numeric range test cannot single out Prepare kinds.
        /// </summary>
        ApplyAuthorizedMutation = 16,
        PrepareMappingAdd = 17,
        PrepareSetVariableFromField = 18,
        PrepareFieldPresenceFilterAdd = 19,
        PrepareDatabaseSenderConnectionReference = 20,
        Trace = 21,
        PrepareAuthoringItemDelete = 22,
        PrepareForSave = 23,
        PrepareTemplateEdit = 24,
        PrepareActivityMessageType = 25,
        PrepareTemplateFieldBinding = 26,
        PrepareTemplateVariableFormatterChange = 27,
        PrepareFormatterChange = 28,
        PrepareActivityTypeConversion = 29,
        PrepareDraftNote = 30,
        DraftUndo = 31,
        DraftRedo = 32,
        PrepareFilterAdd = 33,
        PrepareNamedTemplate = 34,
        PrepareTransformer = 35,
        PrepareFilterManagement = 36,
        ManageLoadedWorkflow = 37,
        GetWorkflow = 38,
        PrepareChangePlan = 39
    }
}
