namespace DravaZo.MessageLog
{
    /// <summary>
    /// The Status of a Message Event
    /// </summary>
    public enum LogItemStatus
    {
        /// <summary>
        /// Defines this event as still in progress
        /// </summary>
        Processing,
        /// <summary>
        /// Defines that this event was completed successfully
        /// </summary>
        Completed,
        /// <summary>
        /// Defines that this event was completed with an error
        /// </summary>
        Errored,
        /// <summary>
        /// Defines that this event was cancelled before completion
        /// </summary>
        Cancelled,
        /// <summary>
        /// Defines that this workflow was filtered from the sender engine before sending the message to the next function
        /// </summary>
        Filtered
    }
}
