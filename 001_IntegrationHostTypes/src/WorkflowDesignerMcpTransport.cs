/*
 * Gives the editing vocabulary for workflow transformers: the actions on them, their families and
 * host roles, the kinds of value they read, built-in functions, variable scopes, filter operators,
 * safe draft operations, and the reasons a credential is withheld on export. Most enums start at
 * 1, so zero is left unnamed; the exceptions are noted where they matter.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpTransformerAction
    {
        Add = 1,
        Edit = 2,
        Delete = 3,
        Move = 4
    }

    public enum WorkflowDesignerMcpSettingDisclosureState
    {
        Disclosed = 1,
        Withheld = 2
    }

    public enum WorkflowDesignerMcpTransformerFamily
    {
        /// <summary>
        /// Unknown is zero, so an unset family defaults to Unknown rather than to a real family.
        /// </summary>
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

    public enum WorkflowDesignerMcpValidationSeverity
    {
        /// <summary>
        /// Severity rises from Information at 0 to Error at 2, so comparing the numbers finds the
        /// most severe entry.
        /// </summary>
        Information = 0,
        Warning = 1,
        Error = 2
    }

    public enum WorkflowDesignerMcpTransformerHostRole
    {
        ActivityTransformers = 1,
        BeforeFilters = 2,
        ReceiverVariables = 3
    }

    public enum WorkflowDesignerMcpVariableScope
    {
        Local = 1,
        Global = 2,
        Connection = 3,
        Function = 4
    }

    public enum WorkflowDesignerMcpGlobalVariableCatalogState
    {
        Supported = 1,
        Unsupported = 2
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

    public enum WorkflowDesignerMcpTransformerFunctionKind
    {
        Counter = 1,
        Rand = 2,
        RecentDate = 3,
        UpcomingDate = 4
    }

    public enum WorkflowDesignerMcpStringFilterOperator
    {
        Equals = 1,
        Contains = 2,
        StartsWith = 3,
        EndsWith = 4,
        LengthGreaterThan = 5,
        LengthLessThan = 6,
        Empty = 7,
        InMessage = 8,
        InDataTable = 9,
        IsTitleCase = 10,
        IsUpperCase = 11,
        IsLowerCase = 12,
        InList = 13
    }

    public enum WorkflowDesignerMcpValidMessageFilterOperator
    {
        Valid = 1,
        Invalid = 2
    }

    public enum WorkflowSafeDraftOperation
    {
        /// <summary>
        /// SetEnabled is zero, so a default operation value means SetEnabled; set the field
        /// explicitly.
        /// </summary>
        SetEnabled = 0,
        MoveBefore = 1,
        MoveAfter = 2,
        ConfigureMllp = 3
    }

    public enum WorkflowExportCredentialReason
    {
        LiteralCredential = 0,
        LiteralCombinedWithReference = 1,
        LiteralWorkflowVariable = 2,
        /// <summary>
        /// The values jump from 2 to 10, splitting reasons about literal credentials (0 to 2) from
        /// reasons where content could not be classified or checked (10 to 20).
        /// </summary>
        UnrecognizedType = 10,
        ExecutableCode = 11,
        CustomParameter = 12,
        UnparsedConnectionString = 13,
        UnconfirmedSecretName = 14,
        ReferenceNotSubstituted = 15,
        UnclassifiedHeader = 16,
        UnclassifiedVariableSource = 17,
        UnclassifiedProperty = 18,
        UnknownFileMetadata = 19,
        UnreadablePayload = 20
    }
}
