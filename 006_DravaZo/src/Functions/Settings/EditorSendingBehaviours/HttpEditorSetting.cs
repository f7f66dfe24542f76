/*
 * Holds the serializable settings of an HTTP editor sending behaviour: target server, method,
 * content type, authentication, proxy, timeout and header options. The constructor sets the
 * defaults: POST, text/plain, HL7V2, 30 seconds, the default proxy and no authentication. The
 * child-setting methods return the linked automatic-send and source-provider settings, using a
 * copy from the settings being edited when one exists and otherwise looking up the stored setting.
 * Upgrade moves older versions forward before calling the base upgrade.
 */
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Integrations;
using IntegrationHost.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace DravaZo.Functions.Settings.EditorSendingBehaviours
{
    [Serializable]
    public class HttpEditorSetting : EditorSendingBehaviourSetting, IHttpEditorSetting
    {

        /// <summary>
        /// DefaultValue only describes the default to serializers and designers; the initializer is
        /// what actually sets true.
        /// </summary>
        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;

        public HttpOAuthSettings OAuthSettings { get; set; } = new HttpOAuthSettings();

        public HttpEditorSetting()
        {
            LoadResult = true;
            ContentType = "text/plain";
            Method = HttpMethods.POST;
            MessageType = MessageTypes.HL7V2;
            TimeoutSeconds = 30;
            UseProxy = ProxySettings.UseDefaultProxy;
            AuthenticationMode = HttpAuthenticationModes.None;
            OAuthSettings = new HttpOAuthSettings();
        }

        [AiIgnore]
        public virtual bool ResponseNotAvailable
        {
            // These always return false here; they are virtual so derived settings can report
            // otherwise.
            get { return false; }
        }
        public virtual bool DifferentResponseMessageType
        {
            get { return false; }
        }
        public MessageTypes ResponseMessageType { get; }
        public override string Name { get; set; }
        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditorSendingBehaviors.EditHttpEditorSetting"; }
        }
        public override string FunctionProviderType
        {
            get { return "DravaZo.Functions.EditorSendingBehaviours.HttpEditor"; } 
        }

        [JsonIgnore]
        public System.Text.Encoding MessageEncoding
        {
            // Reads always come from the helper, called with AlwaysUtf8 set. JsonIgnore keeps the
            // property out of JSON.
            get { return Helpers.GetEncoding(AlwaysUtf8: true); }
            set { messageEncoding = value; }
        }
        [NonSerialized]
        System.Text.Encoding messageEncoding;
        [DefaultValue(true)]
        public bool LoadResult { get; set;  }

        public ReturnResponsePriority ReponsePriority { get; set; }
        public string ResponseMessageTemplate { get; set; }

        public override List<ISetting> GetChildSettingInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {
            // The base children come first, followed by at most one automatic sender and at most
            // one source provider.
            List<ISetting> mc = base.GetChildSettingInstances(settingsBeingEdited);
            mc.AddRange(GetAutomaticSenderInstances(settingsBeingEdited));
            mc.AddRange(GetSourceProviderInstances(settingsBeingEdited));

            return mc;
        }

        public List<ISetting> GetAutomaticSenderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {

            List<ISetting> mc = new List<ISetting>();

            // An in-edit copy keyed by the AutomaticSendSettings id wins over the stored filter
            // setting. If neither is found, the list stays empty.
            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(AutomaticSendSettings))
            {
                mc.Add(settingsBeingEdited[AutomaticSendSettings]);
            }
            else
            {
                ISetting s = FunctionHelpers.GetFilterSettingById(AutomaticSendSettings);

                if (s != null)
                {
                    mc.Add(s);
                }

            }

            return mc;
        }

        public List<ISetting> GetSourceProviderInstances(Dictionary<Guid, ISetting> settingsBeingEdited)
        {

            List<ISetting> mc = new List<ISetting>();

            if (settingsBeingEdited != null && settingsBeingEdited.ContainsKey(SourceProviderSettings))
            {
                mc.Add(settingsBeingEdited[SourceProviderSettings]);
            }
            else
            {
                // Same lookup order as above, but stored settings are searched among transformer
                // settings.
                ISetting s = FunctionHelpers.GetTransformerSettingById(SourceProviderSettings);

                if (s != null)
                {
                    mc.Add(s);
                }

            }

            return mc;
        }

        public string ServerRuntimeValue(WorkflowInstance workflowInstance)
        {
            // Workflow variables in the configured server text are resolved per instance at run
            // time.
            return workflowInstance.ProcessVariables(Server);
        }

        public string Server { get; set; }

        public HttpMethods Method { get; set; }

        public string ContentType { get; set; }

        public bool Authentication { get; set; }
        public HttpAuthenticationModes AuthenticationMode { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public bool UseAuthenticationCertificate { get; set; }
        public string AuthenticationCertificateThumbprint { get; set; }

        public bool PreAuthenticate { get; set; }

        public ProxySettings UseProxy { get; set; }

        public string ProxyAddress { get; set; }

        public string ProxyUserName { get; set; }

        public string ProxyPassword { get; set; }

        public int TimeoutSeconds { get; set; }

        public bool UseDefaultCredentials { get; set; }

        public List<DatabaseSettingParameter> Headers { get; set; }

        public string Encoding { get; set; }

        public override string Details
        {
            get
            {
                // With Server empty this yields "Call Http Service"; with Server "svc" it yields
                // "Call svc".
                string detailMessage = "Call Http Service";

                if (!string.IsNullOrEmpty(Server))
                {
                    detailMessage = "Call " + Server;
                }

                return detailMessage;
            }
        }

        public override string ConnectionTypeName
        {
            get { return "Http Sender"; }
        }

        public override string Upgrade()
        {
            // The version checks are cumulative. A version 1 setting gets its timeout reset to 30
            // and its auth mode mapped. A version 2 setting with Authentication true only becomes
            // Basic, and its timeout is kept.
            if (Version < 2)
            {
                TimeoutSeconds = 30;
            }
            if (Version < 3)
            {
                AuthenticationMode = Authentication ? HttpAuthenticationModes.Basic : HttpAuthenticationModes.None;
                // Guards against settings deserialized with a null OAuthSettings before they go on
                // to base.Upgrade.
                if (OAuthSettings == null)
                {
                    OAuthSettings = new HttpOAuthSettings();
                }
            }
            return base.Upgrade();
        }
    }
}
