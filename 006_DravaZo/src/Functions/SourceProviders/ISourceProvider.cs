namespace DravaZo.Functions.SourceProviders
{
    /// <summary>
    /// Contract for Source Providers
    /// </summary>
    public interface ISourceProvider : IFunctionProvider
    {
        /// <summary>
        /// Swaps the current value to the next value.
        /// </summary>
        /// <param name="workflowInstance">Runtime data storage related to an instance of a Workflow</param>
        void GetNext(WorkflowInstance workflowInstance);

        /// <summary>
        /// Swaps the current value to the first value.
        /// </summary>
        /// <param name="workflowInstance">Runtime data storage related to an instance of a Workflow</param>
        void GetFirst(WorkflowInstance workflowInstance);

        /// <summary>
        /// Whether the workflow is finished yet
        /// </summary>
        bool Finished { get; set; }

        /// <summary>
        /// Whether we are using source providers and are waiting to get the next piece of data
        /// </summary>
        bool Pending { get; set; }
    }
}
