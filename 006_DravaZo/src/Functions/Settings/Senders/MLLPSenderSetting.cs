/*
 * Holds configuration for a TCP sender that frames messages with MLLP start and end bytes. The
 * constructor defaults to loopback port 22222 with a 5 second timeout and closes the connection
 * after each send. MessageEncoding resolves the stored Encoding name when it is read and falls
 * back to a helper default. ResponseNotAvailable depends on both response flags.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Functions.Settings.Senders
{
    [Serializable]
    public class MLLPSenderSetting : SenderWithResponseSetting, IMLLPSenderSetting
    {
        public MLLPSenderSetting() : base()
        {
            Server = "127.0.0.1";
            Port = 22222;
            TimeoutSeconds = 5; // seconds timeout for a response
            KeepConnectionOpen = false;
        }

        public override string SettingDialogType => "DravaZo.Dialogs.EditMLLPSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.MLLPSender";
        public string Server { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// The setter keeps the assigned array by reference; each instance starts with its own
        /// array from this initializer.
        /// </summary>
        private char[] frameStart = new char[] { (char)0x0B }; //start byte
        [DravaZo.Integrations.AiIgnore]
        public char[] FrameStart
        {
            get
            {
                return frameStart;
            }
            set
            {
                frameStart = value;
            }
        }
        /// <summary>
        /// As with frameStart, an assigned array is stored by reference rather than copied.
        /// </summary>
        private char[] frameEnd = new char[] { (char)0x1C, (char)0x0D }; // two byte array, end bytes
        [DravaZo.Integrations.AiIgnore]
        public char[] FrameEnd
        {
            get 
            { 
                return frameEnd; 
            }
            set
            {
                frameEnd = value;
            }
        }

        [System.Configuration.DefaultSettingValue("5")]
        public int TimeoutSeconds { get; set; }
        [DefaultValue(false)]
        public bool UseSsl { get; set; } = false;
        [DefaultValue(DravaZo.Workflow.Functions.AuthenticationType.None)]
        public DravaZo.Workflow.Functions.AuthenticationType AuthenticationType { get; set; }

        public string AuthenticationCertificateThumbprint { get; set; }
        [DravaZo.Integrations.AiIgnore]
        public string Encoding { get; set; }

        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;

        /// <summary>
        /// Not persisted by either serializer, so after reload the encoding comes from the Encoding
        /// name again.
        /// </summary>
        [NonSerialized]
        private System.Text.Encoding messageEncoding;
        [Newtonsoft.Json.JsonIgnore]
        public System.Text.Encoding MessageEncoding 
        { 
            get
            {
                // Priority is the assigned encoding, then the named encoding, then
                // Helpers.GetEncoding(true). An unknown name throws ArgumentException, which is
                // caught so that the fallback is used; the name lookup is repeated on every read.
                if (messageEncoding != null)
                {
                    return messageEncoding;
                }
                if (!string.IsNullOrEmpty(Encoding))
                {
                    try
                    {
                        return System.Text.Encoding.GetEncoding(Encoding);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
                return Helpers.GetEncoding(true);
            }
            set
            {
                messageEncoding = value;
            }
        }

        public override string Details
        {
            get
            {
                return "Send TCP " + (Server != "127.0.0.1" ? Server : ("Localhost : " + Port.ToString()));
            }
        }

        public override string ConnectionTypeName
        {
            get
            {
                return "TCP Sender";
            }
        }

        public ReturnResponsePriority ReponsePriority { get; set; }
        public bool UseResponse { get; set; }
        [DravaZo.Integrations.AiIgnore]
        public override bool ResponseNotAvailable
        {
            get
            {
                // Reports no response only when UseResponse and WaitForResponse are both false;
                // either flag being true makes a response available.
                if (UseResponse == false && WaitForResponse == false)
                {
                    return true;
                }
                return false;
            }
        }
        [DefaultValue(false)]
        public bool KeepConnectionOpen { get; set; }

        /// <summary>
        /// Activity ids in MessageTemplate are remapped through the dictionary before the base
        /// class handles its own references.
        /// </summary>
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
