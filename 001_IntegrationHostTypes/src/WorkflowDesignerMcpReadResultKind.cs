/*
 * Names each kind of read result the designer returns; None is zero, so a default-initialized
 * value means no result kind.
 */
namespace IntegrationHost.Types
{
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
        DraftHistory = 10,
        WorkflowSnapshot = 11,
        ChangePlan = 12
    }
}
