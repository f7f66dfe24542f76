namespace DravaZo.MessageLog
{
    /// <summary>
    /// Defines the type of message that is type on the logItem.Activity activityItem
    /// </summary>
    public enum LogItemDataType
    {
        /// <summary>
        /// The message sent
        /// </summary>
        Sent,
        /// <summary>
        /// The message received from the activity (sending engine)
        /// </summary>
        Received,
        /// <summary>
        /// The response received from the Message Function
        /// </summary>
        Response,
        /// <summary>
        /// Defines the item as an Error
        /// </summary>
        Error,
        /// <summary>
        /// Not defined (blank)
        /// </summary>
        None
    }
}
