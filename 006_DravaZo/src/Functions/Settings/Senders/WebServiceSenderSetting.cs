/*
 * Holds configuration for a web service sender described by server, WSDL, service name, action and
 * a chosen operation. It also carries credentials, certificate and proxy options. The constructor
 * sets a 30 second timeout and the default proxy. Upgrade resets the timeout for pre-version-2
 * data before calling the base upgrade. Details builds a display label from the operation or
 * service name with a " (WCF)" suffix.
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
    public class WebServiceSenderSetting : SenderWithResponseSetting, IWebServiceSenderSetting
    {
        public WebServiceSenderSetting() : base()
        {
            TimeoutSeconds = 30;
            UseProxy = ProxySettings.UseDefaultProxy;
        }
        public override string SettingDialogType => "DravaZo.Dialogs.EditWebServiceSenderSetting";
        public override string FunctionProviderType => "DravaZo.Functions.Senders.WebServiceSender";
        public string Server { get; set; }
        public string Wsdl { get; set; }
        public string ServiceName { get; set; }
        public string Action { get; set; }
        public bool UseSoap12 { get; set; }
        public bool PassAuthenticationInSoapHeader { get; set; }
        public DravaZo.Functions.WCF.WebServiceOperation Operation { get; set; }
        public bool ManualConfiguration { get; set; }
        public bool Authentication { get; set; }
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
        [DefaultValue(true)]
        public bool WaitForResponse { get; set; } = true;

        [NonSerialized]
        private System.Text.Encoding messageEncoding;
        [Newtonsoft.Json.JsonIgnore]
        public System.Text.Encoding MessageEncoding
        {
            // Every read returns Helpers.GetEncoding(true); the getter does not read
            // messageEncoding, which only the setter assigns.
            get
            {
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
                // The label is the operation name when an Operation is set, whether or not
                // ServiceName is present. Otherwise it is the ServiceName, or "Call Web Service"
                // when both are missing. The suffix is appended in every case.
                string returnString = "Call Web Service";
                if (!string.IsNullOrEmpty(this.ServiceName))
                {
                    returnString = Helpers.CamelCaseToText(this.ServiceName);
                    if (this.Operation != null)
                    {
                        returnString = Helpers.CamelCaseToText(this.Operation.Name);
                    }
                }
                else if (this.Operation != null)
                {
                    returnString = Helpers.CamelCaseToText(this.Operation.Name);
                }
                return returnString + " (WCF)";                
            }
        }

        public override string ConnectionTypeName
        {
            get
            {
                return "Web Service Sender";
            }
        }

        [DravaZo.Integrations.AiIgnore]
        public override bool ResponseNotAvailable
        {
            get
            {
                // The inverse of WaitForResponse.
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
        /// A setting saved before version 2 has its timeout set to 30 before base.Upgrade runs.
        /// </summary>
        public override string Upgrade()
        {
            if (Version < 2)
            {
                TimeoutSeconds = 30;
            }
            return base.Upgrade();
        }

        /// <summary>
        /// MessageTemplate activity references are swapped to the new ids first, and then the base
        /// class swaps its own.
        /// </summary>
        public override void SwapActivityIds(Dictionary<Guid, Guid> oldAndNewGuidDictionary)
        {
            MessageTemplate = FunctionHelpers.ReplaceActivity(MessageTemplate, oldAndNewGuidDictionary);
            base.SwapActivityIds(oldAndNewGuidDictionary);
        }
    }
}
