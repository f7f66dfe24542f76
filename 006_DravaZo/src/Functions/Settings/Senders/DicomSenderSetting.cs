/*
 * Configures a sender that sends its DICOM message to a remote application entity. The target is
 * given by host, port, the local and remote AE titles, and a timeout in seconds. SwapActivityIds
 * rewrites only the message template.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// An activity that sends its DICOM message to a remote DICOM receiver (C-STORE).
    /// </summary>
    [Serializable]
    public class DicomSenderSetting : SenderSetting, IDicomSenderSetting
    {
        /// <summary>
        /// Defaults point at the local machine on port 104, the standard DICOM port, and use a 30
        /// second timeout.
        /// </summary>
        public DicomSenderSetting() : base()
        {
            MessageType = MessageTypes.DICOM;
            RemoteHost = "127.0.0.1";
            RemotePort = 104;
            OurAET = "DRAVAZO_SCU";
            RemoteAET = "DRAVAZO_SCP";
            TimeoutSeconds = 30;
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditDicomSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.DicomSender";

        public string RemoteHost { get; set; }

        public int RemotePort { get; set; }

        public string OurAET { get; set; }

        public string RemoteAET { get; set; }

        [DefaultValue(30)]
        public int TimeoutSeconds { get; set; }

        public override string Details => "Send DICOM to " + RemoteAET + " (" + RemoteHost + ":" + RemotePort + ")";

        public override string ConnectionTypeName => "DICOM Sender";

        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            // The message template is the only field here that holds activity ids.
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
