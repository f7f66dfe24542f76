/*
 * Numbers the built-in activity types, with receivers from 1 to 7 and senders and code activities
 * from 101, so any value below 101 marks a receiver.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpBuiltInActivityType
    {
        MllpReceiver = 1,
        HttpReceiver = 2,
        DatabaseReceiver = 3,
        DirectoryScannerReceiver = 4,
        TimerReceiver = 5,
        DicomReceiver = 6,
        AzureServiceBusReceiver = 7,
        MllpSender = 101,
        HttpSender = 102,
        DatabaseSender = 103,
        FileWriter = 104,
        WebServiceSender = 105,
        DicomSender = 106,
        AzureServiceBusSender = 107,
        CodeActivity = 108,
        CustomActivityContainer = 109
    }
}
