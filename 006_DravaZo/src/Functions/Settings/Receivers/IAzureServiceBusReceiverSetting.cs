/*
 * Azure Service Bus receiver settings: connection, a queue or topic subscription target, receive
 * mode, prefetch, dead-lettering and expected application properties.
 */
namespace DravaZo.Functions.Settings.Receivers;

public interface IAzureServiceBusReceiverSetting : IReceiverSetting, ISettingWithVariables
{
    string ConnectionString { get; set; }

    AzureServiceBusReceiveTargetType TargetType { get; set; }

    string EntityName { get; set; }

    string SubscriptionName { get; set; }

    AzureServiceBusReceiveMode ReceiveMode { get; set; }

    int PrefetchCount { get; set; }

    /// <summary>
    /// A string name here, unlike the Encoding object on IMLLPConnectionSetting.
    /// </summary>
    string Encoding { get; set; }

    bool DeadLetterOnError { get; set; }

    List<string> ExpectedApplicationProperties { get; set; }
}
