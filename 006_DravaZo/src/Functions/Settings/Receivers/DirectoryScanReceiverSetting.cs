/*
 * Holds the stored options for a receiver that scans a directory for files matching a filter, with
 * HL7 v2 as the default message type. It also records what happens to each file on completion or
 * on error. GetVariables exposes a single system variable, DirectoryScannerFileName.
 */
using System;
using System.Collections.Generic;
using DravaZo.Dialogs;
using DravaZo.Functions.Settings;
using DravaZo.Functions;
using Newtonsoft.Json;
using System.ComponentModel;
using DravaZo.Integrations;

namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    [AiDescription("The variable DirectoryScannerFileName stores the currently proccessing file name and extension. e.g. myfile.hl7")]
    public class DirectoryScanReceiverSetting : ReceiverSetting, IDirectoryScanReceiverSetting
    {
        private Dictionary<string, IVariableCreator> variables = null;

        public DirectoryScanReceiverSetting()
        {
            this.DirectoryPath = @"c:\";
            this.DirectoryFilter = "*.hl7";
            this.SearchForNewFiles = true;
            this.MessageType = MessageTypes.HL7V2;
        }

        public override string Details
        {
            // Plain concatenation, so a null DirectoryPath gives just 'Directory Scan '.
            get { return "Directory Scan " + DirectoryPath; }
        }
        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditDirectoryScanReceiverSetting"; }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Receivers.DirectoryScan";
            }
        }

        [AiExampleAttribute(@"c:\Temp\Inbound")]
        public string DirectoryPath { get; set; }

        public string DirectoryFilter { get; set; }

        public bool EndAfterProcessing { get; set; } = false;

        /// <summary>
        /// Matches the constructor's value; EndAfterProcessing, by contrast, starts false.
        /// </summary>
        [DefaultValue(true)]
        public bool SearchForNewFiles { get; set; }

        public override string ConnectionTypeName
        {
            get { return "Directory Scan"; }
        }

        public bool DeleteFileOnComplete { get; set; }

        public bool MoveIntoDirectoryOnComplete { get; set; }

        public string DirectoryToMoveInto { get; set; }

        public ErrorActions ErrorAction { get; set; }

        public string DirectoryToMoveIntoOnError { get; set; }

        public LineSeperators LineSeperator { get; set; }

        /// <summary>
        /// Builds the dictionary once, with DirectoryScannerFileName as its only entry, and caches
        /// it in the field; later calls return that same instance, so changes a caller makes
        /// persist.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            if (this.variables != null)
            {
                return this.variables;
            }
            this.variables = new Dictionary<string, IVariableCreator>();
            this.variables["DirectoryScannerFileName"] = new VariableCreator("DirectoryScannerFileName", "SampleValue.txt", true, VariableTypes.System);
            return this.variables;
        }

        private Guid transformers = Guid.Empty;

        public Guid Transformers
        {
            get
            {
                return this.transformers;
            }
            set
            {
                this.transformers = value;
            }
        }

        [AiIgnore]
        public bool TransformersNotAvailable { get; set; } = false;
    }
}
