/*
 * Lists the built-in activities offered for creation, using the same numbers as the create type
 * enum, which adds CustomActivityContainer as 9.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpBuiltInCreateChoice
    {
        MllpSender = 1,
        HttpSender = 2,
        DatabaseSender = 3,
        FileWriter = 4,
        DicomSender = 5,
        WebServiceSender = 6,
        AzureServiceBusSender = 7,
        CodeActivity = 8
    }
}
