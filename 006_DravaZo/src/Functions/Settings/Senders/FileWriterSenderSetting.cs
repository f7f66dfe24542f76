/*
 * Configures a sender that writes its message to a file. Once a file holds MaxRecordsPerFile
 * records, it can optionally be moved into a directory. Both paths are stored with their variable
 * placeholders and resolved per workflow instance by the RuntimeValue methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// An activity that writes its message to a file, optionally moving the file once it holds enough records.
    /// </summary>
    [Serializable]
    public class FileWriterSenderSetting : SenderSetting, IFileWriterSenderSetting
    {
        public FileWriterSenderSetting() : base()
        {
            MessageType = MessageTypes.HL7V2;
            // By default each file takes one record.
            MaxRecordsPerFile = 1;
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditFileWriterSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.FileWriterSender";

        public string FilePathToWrite { get; set; }

        /// <summary>
        /// Resolves the variables against the given instance on each call; the stored
        /// FilePathToWrite keeps its placeholders, and Details shows that raw text.
        /// </summary>
        public string FilePathToWriteRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(FilePathToWrite);
        }

        public bool MoveIntoDirectoryOnComplete { get; set; }

        public string DirectoryToMoveInto { get; set; }

        /// <summary>
        /// Resolved the same way as the file path, on each call.
        /// </summary>
        public string DirectoryToMoveIntoRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(DirectoryToMoveInto);
        }

        /// <summary>
        /// Matches the value the constructor sets.
        /// </summary>
        [DefaultValue(1)]
        public int MaxRecordsPerFile { get; set; }

        public override string Details => "Write to " + FilePathToWrite;

        public override string ConnectionTypeName => "File Writer";

        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
