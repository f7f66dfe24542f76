/*
 * Names the activity kinds a workflow trace can report, from MLLP receivers to database receivers.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpTraceActivityKind
    {
        MllpReceiver = 1,
        MllpSender = 2,
        FileWriter = 3,
        DatabaseSender = 4,
        Code = 5,
        HttpSender = 6,
        DatabaseReceiver = 7
    }
}
