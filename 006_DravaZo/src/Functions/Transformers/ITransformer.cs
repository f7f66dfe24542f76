using DravaZo.Functions.Settings.Transformers;

namespace DravaZo.Functions.Transformers
{
    /// <summary>
    /// A transformer. Changes the message
    /// </summary>
    public interface ITransformer : IFunctionProvider
    {
        /// <summary>
        /// transforms the message
        /// </summary>
        /// <param name="workflowInstance">Runtime data storage related to an instance of a Workflow</param>
        bool Transform(WorkflowInstance workflowInstance);
    }
}
