/*
 * Lists a log item's states; Processing is zero, so an unset status reads as Processing.
 */
namespace IntegrationHost.Types
{
    public enum LogItemStatus
    {
        Processing,
        Completed,
        Errored,
        Cancelled,
        Filtered,
    }
}
