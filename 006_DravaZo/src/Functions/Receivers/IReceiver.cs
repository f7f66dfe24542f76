/*
 * Function provider with a GetNext call per workflow instance, a MessageReceived event and
 * settable Finished and Pending flags.
 */
namespace DravaZo.Functions.Receivers;

public interface IReceiver : IFunctionProvider
{
    void GetNext(WorkflowInstance workflowInstance);
    event MessageReceivedEventHandler MessageReceived;

    bool Finished { get; set; }
    bool Pending { get; set; }
}
