/*
 * Selects the comparison a date filter applies, from equality and ordering to emptiness and date
 * validity checks.
 */
namespace IntegrationHost.Types
{
    public enum DravaZoDocumentDateFilterComparer
    {
        Equals,
        GreaterThan,
        LessThan,
        GreaterThanOrEqualTo,
        LessThanOrEqualTo,
        Empty,
        InMessage,
        InvalidDate,
    }
}
