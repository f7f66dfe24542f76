/*
 * Selects the string test a filter applies: matching, length limits, emptiness, case checks, or
 * membership in lists and tables.
 */
namespace IntegrationHost.Types
{
    public enum DravaZoDocumentStringFilterComparer
    {
        Equals,
        Contains,
        StartsWith,
        EndsWith,
        LengthGreaterThan,
        LengthLessThan,
        Empty,
        InMessage,
        InDataTable,
        IsTitleCase,
        IsUpperCase,
        IsLowerCase,
        InList,
    }
}
