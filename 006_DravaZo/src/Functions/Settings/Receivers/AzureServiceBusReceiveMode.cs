/*
 * Service Bus receive mode; PeekLock is first and so the default.
 */
namespace DravaZo.Functions.Settings.Receivers
{
    public enum AzureServiceBusReceiveMode
    {
        PeekLock,
        ReceiveAndDelete
    }
}
