/*
 * Configures a source provider that reads the messages of files in a directory. It holds the path
 * and file filter, the message type and its options, and the line separator. It also holds what
 * happens to each file on completion or on error, and whether scanning continues for new files.
 */
using DravaZo.Workflow.MessageTypeOptions;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.SourceProviders
{
    /// <summary>
    /// Sends the messages of the files in a directory.
    /// </summary>
    [Serializable]
    public class DirectoryScanSourceProviderSetting : SourceProviderSetting, IDirectoryScanSourceProviderSetting
    {
        /// <summary>
        /// Defaults scan the root of drive C for ".hl7" files as HL7 v2.
        /// </summary>
        public DirectoryScanSourceProviderSetting()
        {
            DirectoryPath = @"c:\";
            DirectoryFilter = "*.hl7";
            MessageType = MessageTypes.HL7V2;
        }

        public override string SettingDialogType => "DravaZo.Dialogs.SourceProviders.EditDirectoryScanSourceProviderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.SourceProviders.DirectoryScan";

        public MessageTypes MessageType { get; set; }
        public IMessageTypeOptions MessageTypeOptions { get; set; }
        public string DirectoryPath { get; set; }
        public string DirectoryFilter { get; set; }
        /// <summary>
        /// Ends after processing unless switched off.
        /// </summary>
        [DefaultValue(true)]
        public bool EndAfterProcessing { get; set; } = true;
        public bool SearchForNewFiles { get; set; }
        public bool DeleteFileOnComplete { get; set; }
        public bool MoveIntoDirectoryOnComplete { get; set; }
        public string DirectoryToMoveInto { get; set; }
        public ErrorActions ErrorAction { get; set; }
        public string DirectoryToMoveIntoOnError { get; set; }
        public LineSeperators LineSeperator { get; set; }

        /// <summary>
        /// Shows the raw path, for example "Directory c:\".
        /// </summary>
        public override string Details => "Directory " + DirectoryPath;
    }
}
