namespace DravaZo.Workflow.MessageTypeOptions
{
    /// <summary>
    /// Message options to assign to the platform MessageType Csv.
    /// </summary>
    public interface ICsvMessageTypeOptions : IMessageTypeOptions
    {
        /// <summary>
        /// Whether this message type has a header
        /// </summary>
        bool HasHeader { get; set; }
        /// <summary>
        /// The message type header
        /// </summary>
        string? Header { get; set; }
        /// <summary>
        /// Whether this message has a footer
        /// </summary>
        bool HasFooter { get; set; }
        /// <summary>
        /// The footer
        /// </summary>
        string? Footer { get; set; }
        /// <summary>
        /// The delimiter character to separate the lines
        /// </summary>
        string? Delimiter { get; set; }

        /// <summary>
        /// The Header processed for runtime values.
        /// </summary>
        /// <param name="workflowInstance">Runtime data storage related to an instance of a Workflow</param>
        string HeaderRuntimeValue(WorkflowInstance workflowInstance);
    }
}
