/*
 * Labels logged data as sent, received, response or error, with None last.
 */
namespace IntegrationHost.Types
{
    public enum LogItemDataType
    {
        Sent,
        Received,
        Response,
        Error,
        None
    }
}
