namespace DravaZo.Workflow.MessageTypeOptions
{
    /// <summary>
    /// Message options to assign to the platform MessageType Text.
    /// </summary>
    public interface ITextMessageTypeOptions : IMessageTypeOptions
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
        /// The Header processed for runtime values.
        /// </summary>
        /// <param name="workflowInstance">Runtime data storage related to an instance of a Workflow</param>
        string HeaderRuntimeValue(WorkflowInstance workflowInstance);
        /// <summary>
        /// What type of division to put between messages
        /// </summary>
        TextMessageDivisionType MessageDivisionType { get; set; }
        /// <summary>
        /// The delimiter to use if SplitByCharacters
        /// </summary>
        string? Delimiter { get; set; }
    }

    /// <summary>
    /// What to use to split messages and define the end of the message-until strings, etc.
    /// </summary>
    public enum TextMessageDivisionType
    {
        /// <summary>
        /// Line by line - splitting by carriage returns.
        /// </summary>
        LinePerMessage,
        /// <summary>
        /// DocumentPerMessage - where every piece of delimited text is a separate message
        /// </summary>
        DocumentPerMessage,
        /// <summary>
        /// Split by delimiter (or characters)
        /// </summary>
        SplitByCharacters
    }
}
