namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will write the current message to a file. 
    /// </summary>
    public interface IFileWriterSenderSetting : ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        /// <summary>
        /// The path of the file to write
        /// </summary>
        string FilePathToWrite { get; set; }

        /// <summary>
        /// The path of the file to write, processed for run time values and variables
        /// </summary>
        string FilePathToWriteRuntimeValue(WorkflowInstance workflowInstance);

        /// <summary>
        /// After a successful write, should the file be moved into another directory
        /// </summary>
        bool MoveIntoDirectoryOnComplete { get; set; }

        /// <summary>
        /// The directory to move it into (if above set to true)
        /// </summary>
        string DirectoryToMoveInto { get; set; }

        /// <summary>
        /// The directory to move it into (if above set to true), processed for run time values and variables
        /// </summary>
        string DirectoryToMoveIntoRuntimeValue(WorkflowInstance workflowInstance);

        /// <summary>
        /// Maximum number of records per file, if we are batching
        /// </summary>
        int MaxRecordsPerFile { get; set; }
    }
}
