namespace DravaZo.LookupTables
{
    /// <summary>
    /// What to do when the key is not found in the Lookup Table
    /// </summary>
    public enum MissingHandlerTypes
    {
        /// <summary>
        /// Use the value that was in the message
        /// </summary>
        ReturnOriginalValue,
        /// <summary>
        /// Return an empty string
        /// </summary>
        ReturnEmptyString,
        /// <summary>
        /// Return null
        /// </summary>
        ReturnNull,
        /// <summary>
        /// Throw an error
        /// </summary>
        ThrowError
    }
}
