/*
 * Holds the stored options for an MLLP TCP listener: bind address and port, frame delimiters,
 * connection handling, SSL certificates and authentication type. The constructor defaults to every
 * interface on port 22222, with connections kept open and a 4000 ms timeout. The message encoding
 * is kept only in memory and falls back to Helpers.GetEncoding(true) when unset.
 */
using System;
using System.ComponentModel;
using System.Text;
using DravaZo.Dialogs;
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using DravaZo.Functions;
using DravaZo.Integrations;
using DravaZo.Workflow.Functions;


namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    public class MLLPReceiverSetting : ReceiverWithResponseSetting, IMLLPReceiverSetting
    {
        /// <summary>
        /// Excluded from binary serialization, and the property is JsonIgnore, so a chosen encoding
        /// does not survive saving and reloading.
        /// </summary>
        [NonSerialized]
        private Encoding messageEncoding = null;

        public MLLPReceiverSetting()
        {
            this.Server = "0.0.0.0";
            this.Port = 22222;
            this.AddIncomingMessageToCurrentTab = true;
            this.TransformersNotAvailable = true;
            this.KeepConnectionOpen = true;
            this.UseSsl = false;
            this.CertificateThumbPrint = "";
            this.ConnectionTimeoutMilliseconds = 4000;
        }

        /// <summary>
        /// Overridden to attach DefaultValue(true), matching the constructor; the value itself is
        /// stored in the base class.
        /// </summary>
        [DefaultValue(true)]
        [AiIgnoreAttribute]
        public override bool TransformersNotAvailable { get => base.TransformersNotAvailable; set => base.TransformersNotAvailable = value; }

        [DefaultValue(true)]
        public bool UseDefaultSSLCertificate { get; set; } = true;

        public override string Name { get; set; }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditMLLPReceiverConnectionSetting"; }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Receivers.MLLPReceiver";
            }
        }

        public string Server { get; set; }

        public int Port { get; set; }

        /// <summary>
        /// The default start block is the single 0x0B character and the end block is 0x1C followed
        /// by a carriage return, the usual MLLP framing; the arrays are handed out by reference, so
        /// callers share them with this instance.
        /// </summary>
        private char[] frameStart = new char[1] { '\u000b' };
        [AiIgnoreAttribute]
        public char[] FrameStart { get { return frameStart; } set { frameStart = value; } }

        private char[] frameEnd = new char[2] { '\u001c', '\r' };
        [AiIgnoreAttribute]
        public char[] FrameEnd { get { return frameEnd; } set { frameEnd = value; } }

        [JsonIgnore]
        public Encoding MessageEncoding
        {
            get
            {
                return this.messageEncoding ?? Helpers.GetEncoding(true);
            }

            set
            {
                this.messageEncoding = value;
            }
        }

        public override string Details
        {
            get
            {
                if (Server == "127.0.0.1")
                    return "Receive on TCP Localhost:" + Port.ToString();

                if (Server == "0.0.0.0")
                    return "Receive on TCP port " + Port.ToString();

                return "Receive on TCP " + Server + ":" + Port.ToString();
            }
        }

        public override string ConnectionTypeName
        {
            get { return "MLLP"; }
        }

        [AiIgnoreAttribute]
        public string RelayName { get; set; }

        [DefaultValue(true)]
        public bool KeepConnectionOpen { get; set; }

        [DefaultValue(4000)]
        public int ConnectionTimeoutMilliseconds { get; set; }

        public bool UseSsl { get; set; }

        public string CertificateThumbPrint { get; set; }

        public string ClientCertificateThumbPrint { get; set; }

        [DefaultValue(AuthenticationType.None)]
        public AuthenticationType AuthenticationType { get; set; }

    }
}
