/*
 * Defines the enums a filter management request is built from: criterion types, And/Or joins, row
 * and set kinds, operand sources, and the edit action. Row and operand kinds define zero, as
 * Unsupported and None; the others start at one, so zero is not a defined member for them.
 */
using System;

namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpFilterCriterionType
    {
        String = 1,
        Date = 2,
        ValidMessage = 3
    }

    public enum WorkflowDesignerMcpFilterConjunction
    {
        And = 1,
        Or = 2
    }

    public enum WorkflowDesignerMcpFilterRowKind
    {
        Unsupported = 0,
        Criterion = 1,
        Group = 2
    }

    public enum WorkflowDesignerMcpFilterSetKind
    {
        ActivityCriteria = 1,
        ConditionalCriteria = 2
    }

    public enum WorkflowDesignerMcpFilterOperandKind
    {
        None = 0,
        LiteralText = 1,
        WorkflowVariable = 2,
        MessageField = 3,
        DataTable = 4
    }

    public enum WorkflowDesignerMcpFilterManagementAction
    {
        AddCriterion = 1,
        AddGroup = 2,
        EditCriterion = 3,
        EditGroup = 4,
        Delete = 5,
        Move = 6
    }
}
