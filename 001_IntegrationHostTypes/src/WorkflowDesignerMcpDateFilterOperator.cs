/*
 * Lists date filter operators numbered from 1, each one above the same-named member of the
 * document date comparer.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpDateFilterOperator
    {
        Equals = 1,
        GreaterThan = 2,
        LessThan = 3,
        GreaterThanOrEqualTo = 4,
        LessThanOrEqualTo = 5,
        Empty = 6,
        InMessage = 7,
        InvalidDate = 8
    }
}
