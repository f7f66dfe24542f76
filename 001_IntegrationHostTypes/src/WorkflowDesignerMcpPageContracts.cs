/*
 * Enumerates the request kinds a designer page accepts and the kinds of read result it returns. It
 * also holds the value sets used for turn handling, page retirement, transformer editing and
 * validation severity. Every member has an explicit number, so moving a member within its list
 * does not change its value. Adding a new request or result kind means choosing a number that is
 * not yet used.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    /// <summary>
    /// BeginTurn is 0, so a request-kind field left at its default reads as BeginTurn rather than
    /// as an invalid value.
    /// </summary>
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
        ManageLoadedWorkflow = 37
    }

    /// <summary>
    /// None is 0 and is the default for an unset result kind.
    /// </summary>
    public enum WorkflowDesignerMcpReadResultKind
    {
        None = 0,
        PageStatus = 1,
        Inspection = 2,
        Validation = 3,
        GlobalVariableCatalog = 4,
        PreparedMutation = 5,
        ActivityCreate = 6,
        ActivityChange = 7,
        Trace = 8,
        PrepareForSave = 9,
        DraftHistory = 10
    }

    /// <summary>
    /// StopIntake is 0 and is therefore the default stage.
    /// </summary>
    public enum WorkflowDesignerMcpPageRetirementStage
    {
        StopIntake = 0,
        FinalizeAfterDisposition = 1
    }

    /// <summary>
    /// None at 0 stands for no disposition chosen; Keep and Undo are the two explicit choices.
    /// </summary>
    public enum WorkflowDesignerMcpPageTurnDisposition
    {
        None = 0,
        Keep = 1,
        Undo = 2
    }

    /// <summary>
    /// Starts at 1, so the default value 0 matches no action and can be told apart from a chosen
    /// one.
    /// </summary>
    public enum WorkflowDesignerMcpTransformerAction
    {
        Add = 1,
        Edit = 2,
        Delete = 3,
        Move = 4
    }

    public enum WorkflowDesignerMcpTransformerDateOffsetUnit
    {
        Day = 1,
        Month = 2,
        Year = 3
    }

    public enum WorkflowDesignerMcpTransformerFamily
    {
        Unknown = 0,
        Mapping = 1,
        SetVariable = 2,
        AppendLine = 3,
        Notification = 4,
        Comment = 5,
        ForEach = 6,
        Conditional = 7,
        Code = 8,
        Custom = 9
    }

    public enum WorkflowDesignerMcpTransformerFunctionKind
    {
        Counter = 1,
        Rand = 2,
        RecentDate = 3,
        UpcomingDate = 4
    }

    public enum WorkflowDesignerMcpTransformerHostRole
    {
        ActivityTransformers = 1,
        BeforeFilters = 2,
        ReceiverVariables = 3
    }

    public enum WorkflowDesignerMcpTransformerValueKind
    {
        SourceField = 1,
        WorkflowVariable = 2,
        Text = 3,
        Composite = 4,
        DataTable = 5,
        GlobalVariable = 6,
        MessagePath = 7,
        ActivityMessage = 8,
        BuiltInFunction = 9
    }

    /// <summary>
    /// Values rise from Information to Error, so comparing them numerically orders them Information
    /// &lt; Warning &lt; Error.
    /// </summary>
    public enum WorkflowDesignerMcpValidationSeverity
    {
        Information = 0,
        Warning = 1,
        Error = 2
    }
}
