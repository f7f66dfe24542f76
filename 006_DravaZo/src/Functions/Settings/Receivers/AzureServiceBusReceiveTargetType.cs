/*
 * Whether a Service Bus receiver reads a queue or a topic subscription.
 */
namespace DravaZo.Functions.Settings.Receivers;

public enum AzureServiceBusReceiveTargetType
{
    Queue,
    TopicSubscription
}
