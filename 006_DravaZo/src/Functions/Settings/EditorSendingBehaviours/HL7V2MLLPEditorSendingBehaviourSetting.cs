/*
 * Holds the configuration for an editor sending behaviour that sends HL7 v2 messages over an MLLP
 * connection. The constructor sets a loopback address, port, timeout and the HL7V2 message type,
 * and turns on all three LoadApplication flags. GetChildSettingInstances gathers the linked
 * automatic-send filter and source-provider transformer. For each, it prefers the copy currently
 * being edited over the one looked up by id. MessageEncoding turns the stored Encoding name into a
 * System.Text.Encoding when it is read, and falls back to a helper default.
 */
using DravaZo.Functions.Settings.Senders;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours
{
    [Serializable]
    public class HL7V2MLLPEditorSendingBehaviourSetting : EditorSendingBehaviourSetting, IHL7V2EditorSendingBehaviourSetting, IMLLPSenderSetting
    {
        public HL7V2MLLPEditorSendingBehaviourSetting() : base()
        {
            LoadApplicationAccept = true;
            LoadApplicationError = true;
            LoadApplicationReject = true;

            Server = "127.0.0.1";
            Port = 22222;
            TimeoutSeconds = 5; // seconds timeout for a response
            this.MessageType = MessageTypes.HL7V2;
        }
        public override string Name { get; set; }
        public override string SettingDialogType => "DravaZo.Dialogs.EditHL7V2MLLPEditorSendingBehaviourSetting";
        public override string FunctionProviderType => "DravaZo.Functions.EditorSendingBehaviours.HL7V2MLLPEditorSendingBehaviour";
        [DravaZo.Integrations.AiIgnore]
        public virtual bool ResponseNotAvailable { get; }
        public virtual bool DifferentResponseMessageType => false;
        [DefaultValue(true)]
        public bool WorkflowResponseEqualsThisResponse { get; set; } = true;

        public string Server { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Every instance gets its own array from this initializer. The setter stores the caller's
        /// array by reference, so later changes the caller makes to that array show through
        /// FrameStart.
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
        /// As with frameStart, an assigned array is kept by reference rather than copied.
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
        public string Encoding { get; set; }

        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;
                
        /// <summary>
        /// Builds on the base list and appends the automatic sender filter and then the source
        /// provider, so callers see base children first in that order.
        /// </summary>
        public override List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> childSettings = base.GetChildSettingInstances(settingsBeingEdited);
            childSettings.AddRange(GetAutomaticSenderInstances(settingsBeingEdited));
            childSettings.AddRange(GetSourceProviderInstances(settingsBeingEdited));
            return childSettings;
        }

        /// <summary>
        /// Returns zero or one item. An entry in settingsBeingEdited wins, so unsaved edits are
        /// seen; otherwise the filter is looked up by the AutomaticSendSettings id. A null
        /// dictionary goes straight to the lookup, and a lookup that returns null gives an empty
        /// list.
        /// </summary>
        public List<ISetting> GetAutomaticSenderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> filters = new();
            if (settingsBeingEdited != null
                && settingsBeingEdited.ContainsKey(this.AutomaticSendSettings))
            {
                filters.Add(settingsBeingEdited[this.AutomaticSendSettings]);
            }
            else
            {
                ISetting filter = FunctionHelpers.GetFilterSettingById(this.AutomaticSendSettings);
                if (filter != null)
                {
                    filters.Add(filter);
                }
            }
            return filters;
        }

        /// <summary>
        /// Same pattern as GetAutomaticSenderInstances, keyed on SourceProviderSettings and
        /// resolved through the transformer lookup instead of the filter lookup.
        /// </summary>
        public List<ISetting> GetSourceProviderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            List<ISetting> providers = new();
            if (settingsBeingEdited != null
                && settingsBeingEdited.ContainsKey(this.SourceProviderSettings))
            {
                providers.Add(settingsBeingEdited[this.SourceProviderSettings]);
            }
            else
            {
                ISetting provider = FunctionHelpers.GetTransformerSettingById(this.SourceProviderSettings);
                if (provider != null)
                {
                    providers.Add(provider);
                }
            }
            return providers;
        }
        [DefaultValue(true)]
        public bool LoadApplicationAccept { get; set; }
        [DefaultValue(true)]
        public bool LoadApplicationError { get; set; }
        [DefaultValue(true)]
        public bool LoadApplicationReject { get; set; }

        /// <summary>
        /// Excluded from both binary and JSON serialization, so an encoding assigned at runtime is
        /// lost after reload, and the getter falls back to the Encoding name.
        /// </summary>
        [NonSerialized]
        private System.Text.Encoding messageEncoding;
        [Newtonsoft.Json.JsonIgnore]
        public System.Text.Encoding MessageEncoding
        {
            get
            {
                // An explicitly assigned encoding takes priority over the Encoding name.
                if (messageEncoding != null)
                {
                    return messageEncoding;
                }
                if (!string.IsNullOrEmpty(Encoding))
                {
                    try
                    {
                        // The name is resolved again on every read because the result is not
                        // cached. An unknown name throws ArgumentException, which is swallowed so
                        // that the helper default is used instead.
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
                string returnString = Server;
                if (Server == "127.0.0.1")
                {
                    returnString = "Localhost : " + Port.ToString();
                }
                return returnString;
            }
        }

        public override string ConnectionTypeName
        {
            get
            {
                return "MLLP";
            }
        }

        public ReturnResponsePriority ReponsePriority { get; set; }

        // return response info here
        public string ResponseMessageTemplate { get; set; }
        public DravaZo.Functions.MessageTypes ResponseMessageType { get; }
        public bool UseResponse { get; set; }
        [DefaultValue(false)]
        public bool KeepConnectionOpen { get; set; }

        public string AuthenticationCertificateThumbprint { get; set; }
        [DefaultValue(DravaZo.Workflow.Functions.AuthenticationType.None)]
        public DravaZo.Workflow.Functions.AuthenticationType AuthenticationType { get; set; }
    }

}
