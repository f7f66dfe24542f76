/*
 * Lists the operators a string filter can apply and the two outcomes a valid-message filter can
 * test for, each numbered from 1.
 */
namespace IntegrationHost.Types
{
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
}
