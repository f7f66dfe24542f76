/*
 * Holds configuration for the HTTP sender and its OAuth token settings. HttpSenderSetting defaults
 * to a 30 second timeout, POST, text/plain, the default proxy, no authentication and an empty
 * OAuth block. Upgrade migrates older saved settings by Version before the base upgrade runs.
 * MessageEncoding resolves the stored Encoding name when it is read. ServerRuntimeValue turns the
 * stored Server text into its per-workflow form through the workflow instance.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DravaZo.Functions.Settings.Senders
{
    [Serializable]
    public class HttpOAuthSettings
    {
        public HttpOAuthGrantTypes GrantType { get; set; }
        public string TokenEndpoint { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Scope { get; set; }
        public string ResourceOrAudience { get; set; }
        public HttpOAuthResourceParameterTypes ResourceParameterType { get; set; }
        public HttpOAuthClientAuthenticationStyles ClientAuthenticationStyle { get; set; }
        public int ExpirySkewSeconds { get; set; } = 60;

        /// <summary>
        /// JsonExtensionData makes Newtonsoft collect any JSON properties that have no matching
        /// member into this dictionary and write them back out, so unrecognised fields survive a
        /// load and save. field: NonSerialized keeps the backing field out of binary serialization.
        /// </summary>
        [JsonExtensionData]
        [field: NonSerialized]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> UnknownJsonProperties { get; set; }
    }

    [Serializable]
    public class HttpSenderSetting : SenderWithResponseSetting, IHttpSenderSetting
    {
        public HttpSenderSetting() : base()
        {
            TimeoutSeconds = 30;
            ContentType = "text/plain";
            Method = HttpMethods.POST;
            UseProxy = ProxySettings.UseDefaultProxy;
            AuthenticationMode = HttpAuthenticationModes.None;
            OAuthSettings = new HttpOAuthSettings();
        }
        public override string SettingDialogType => "DravaZo.Dialogs.EditHttpSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.HttpSender";
        public string Server { get; set; }
        public HttpMethods Method { get; set; }
        public string ContentType { get; set; }
        public bool Authentication { get; set; }
        public HttpAuthenticationModes AuthenticationMode { get; set; }
        public HttpOAuthSettings OAuthSettings { get; set; } = new HttpOAuthSettings();
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseAuthenticationCertificate { get; set; }
        public string AuthenticationCertificateThumbprint { get; set; }
        public bool PreAuthenticate { get; set; }
        public ProxySettings UseProxy { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyPassword { get; set; }
        [System.Configuration.DefaultSettingValue("30")]
        public int TimeoutSeconds { get; set; }
        public bool UseDefaultCredentials { get; set; }
        public List<DatabaseSettingParameter> Headers { get; set; }
        public string Encoding { get; set; }
        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;

        [NonSerialized]
        private System.Text.Encoding messageEncoding;
        [Newtonsoft.Json.JsonIgnore]
        public System.Text.Encoding MessageEncoding
        {
            get
            {
                // An explicitly assigned encoding wins. Otherwise the Encoding name is resolved on
                // each read, and an unrecognised name throws ArgumentException, which is swallowed
                // so that the helper default is returned.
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

        /// <summary>
        /// Server is stored unprocessed; callers that need the address for a particular run pass it
        /// through the workflow instance here instead of reading Server.
        /// </summary>
        public string ServerRuntimeValue(WorkflowInstance workflowInstance)
        {
            return workflowInstance.ProcessVariables(this.Server);
        }

        public override string Details
        {
            get
            {
                // Uses the raw Server text, so any unprocessed content appears as it is stored; a
                // null or empty Server gives "Call Http Service".
                string returnString = "Call Http Service";
                if (!string.IsNullOrEmpty(Server))
                {
                    returnString = $"Call {Server}";
                }
                return returnString;
            }
        }

        public override string ConnectionTypeName
        {
            get
            {
                return "Http Sender";
            }
        }

        [DravaZo.Integrations.AiIgnore]
        public override bool ResponseNotAvailable
        {
            get
            {
                // Simply the inverse of WaitForResponse: not waiting means no response is
                // available.
                if (WaitForResponse == true)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Migrations are cumulative. A Version 1 setting gets both blocks, while a Version 2
        /// setting gets only the second. The subclass steps run before base.Upgrade.
        /// </summary>
        public override string Upgrade()
        {
            if (Version < 2)
            {
                // Settings older than version 2 have their timeout replaced with 30, whatever
                // value was loaded.
                TimeoutSeconds = 30;
            }
            if (Version < 3)
            {
                // Maps the older Authentication flag onto AuthenticationMode: true becomes Basic
                // and false becomes None. The null check covers saved data that has no OAuth
                // block.
                AuthenticationMode = Authentication ? HttpAuthenticationModes.Basic : HttpAuthenticationModes.None;
                if (OAuthSettings == null)
                {
                    OAuthSettings = new HttpOAuthSettings();
                }
            }
            return base.Upgrade();
        }

        /// <summary>
        /// Activity references inside MessageTemplate are rewritten from old to new ids before the
        /// base class swaps its own references.
        /// </summary>
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
