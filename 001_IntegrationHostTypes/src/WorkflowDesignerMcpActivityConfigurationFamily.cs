/*
 * Names the activity families that configuration inspection covers, with receivers from 1 and
 * senders and other activities from 101. The numbers differ from the built-in activity type enum:
 * DatabaseReceiver is 4 here and 3 there.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityConfigurationFamily
    {
        MllpReceiver = 1,
        HttpReceiver = 2,
        WebServiceReceiver = 3,
        DatabaseReceiver = 4,
        DirectoryScannerReceiver = 5,
        TimerReceiver = 6,
        DicomReceiver = 7,
        AzureServiceBusReceiver = 8,
        MllpSender = 101,
        HttpSender = 102,
        WebServiceSender = 103,
        DatabaseSender = 104,
        FileWriter = 105,
        DicomSender = 106,
        AzureServiceBusSender = 107,
        CodeActivity = 108,
        CustomActivityContainer = 109
    }
}
