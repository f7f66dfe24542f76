/*
 * Lists the activity types that can be created, numbered 1-9, unlike the built-in activity type
 * codes, where senders start at 101.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpActivityCreateType
    {
        MllpSender = 1,
        HttpSender = 2,
        DatabaseSender = 3,
        FileWriter = 4,
        DicomSender = 5,
        WebServiceSender = 6,
        AzureServiceBusSender = 7,
        CodeActivity = 8,
        CustomActivityContainer = 9
    }
}
