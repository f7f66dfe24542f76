/*
 * Function provider whose activity work runs against a given workflow instance.
 */
namespace DravaZo.Functions.Activities
{
    public interface IActivity : IFunctionProvider 
    {
        void ProcessActivity(WorkflowInstance workflowInstance);
    }
}
