/*
 * Function provider whose FilterMessage returns a bool for a workflow instance.
 */
namespace DravaZo.Functions.Filters
{
    public interface IFilter : IFunctionProvider
    {
        bool FilterMessage(WorkflowInstance workflowInstance);
    }
}
