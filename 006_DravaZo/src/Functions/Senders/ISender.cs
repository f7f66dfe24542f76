/*
 * Function provider that sends against a workflow instance.
 */
namespace DravaZo.Functions.Senders
{
    public interface ISender : IFunctionProvider
    {
        void Send(WorkflowInstance workflowInstance);
    }
}
