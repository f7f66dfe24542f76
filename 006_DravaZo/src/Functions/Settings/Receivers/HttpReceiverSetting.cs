/*
 * Holds the stored options for an HTTP listener, including SSL certificate lookup, authentication
 * credentials and which parts of a request become workflow variables. Details and the GetURL
 * overloads derive display text and a listener URL from ServiceName, Port and UseSsl; the instance
 * overloads pass these properties to the four-argument static form, which does the work.
 * GetVariables builds a new dictionary on each call, combining two fixed request variables with
 * the configured query-string and URL-section variables.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DravaZo.Dialogs;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;

namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    public class HttpReceiverSetting : ReceiverWithResponseSetting, IHttpReceiverSetting
    {
        public HttpReceiverSetting()
        {
            this.QueryStringParameters = new Dictionary<string, IVariableCreator>();
            this.UrlSections = new List<IVariableCreator>();
            this.UseSsl = false;
            this.CertificateFromFile = true;
            this.CertificatePath = "";
            this.CertificatePassword = "";
            this.CertificateStoreLocation = StoreLocation.LocalMachine;
            this.CertificateStoreName = StoreName.My;
            this.CertificateX509FindType = X509FindType.FindByThumbprint;
            this.CertificateThumbPrint = "";
            this.Port = 8080;
            this.ServiceName = "DravaZo";
            this.Authentication = false;
            this.AddIncomingMessageToCurrentTab = true;
            this.TransformersNotAvailable = false;
            this.ReturnCustomResponse = true;
        }

        /// <summary>
        /// Overridden only to attach DefaultValue(true), matching the constructor; the value itself
        /// is stored in the base class.
        /// </summary>
        [DefaultValue(true)]
        public override bool ReturnCustomResponse
        {
            get => base.ReturnCustomResponse;
            set => base.ReturnCustomResponse = value;
        }

        [DefaultValue(true)]
        public bool UseDefaultSSLCertificate { get; set; } = true;

        public Dictionary<string, IVariableCreator> QueryStringParameters { get; set; }

        public List<IVariableCreator> UrlSections { get; set; }

        public override string Name { get; set; }

        public override string SettingDialogType
        {
            get { return "DravaZo.Dialogs.EditHttpReceiverConnectionSetting"; }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Receivers.HttpReceiver";
            }
        }

        public override string Details
        {
            get
            {

                // A blank ServiceName falls back to 'HTTP'. With UseSsl false, Port 8080 and
                // ServiceName 'DravaZo', the text ends 'with DravaZo HTTP:8080'; when
                // UseIntegrationHostServiceAddress is set, the scheme and port are left off.
                string serviceName = "HTTP";

                if (!string.IsNullOrWhiteSpace(this.ServiceName))
                    serviceName = this.ServiceName;

                string extra;

                if (UseIntegrationHostServiceAddress)
                {
                    extra = "";
                }
                else
                {
                    if (this.UseSsl)
                        extra = " HTTPS:" + this.Port.ToString();
                    else
                        extra = " HTTP:" + this.Port.ToString();
                }

                return "Receive " + Helpers.GetEnumDescription(this.MessageType) + " with " + Helpers.TruncateString(serviceName, 30) + extra;
            }
        }

        public string GetURL()
        {
            return GetURL(this.UseSsl, this.Port, this.ServiceName);
        }

        public string GetURL(bool usePlusInsteadOfServerName)
        {
            return GetURL(this.UseSsl, this.Port, this.ServiceName, usePlusInsteadOfServerName);
        }

        public static string GetURL(bool useSsl, int port, string serviceName)
        {
            return GetURL(useSsl, port, serviceName, false);
        }

        public static string GetURL(bool useSsl, int port, string serviceName, bool usePlusInsteadOfServerName)
        {
            string host = Environment.MachineName.ToLower();
            string scheme = "http";
            if (useSsl)
                scheme = "https";

            string url = $"{scheme}://{(usePlusInsteadOfServerName ? "+" : host)}:{port}/{serviceName.Replace(" ", "%20")}";

            if (!url.EndsWith("/", StringComparison.Ordinal))
                url = url + "/";

            return url;
        }

        public override string ConnectionTypeName
        {
            get { return "Http"; }
        }

        public bool UseSsl { get; set; }


        [DefaultValue(true)]
        public bool CertificateFromFile { get; set; }

        public string CertificatePath { get; set; }

        public string CertificatePassword { get; set; }

        public StoreLocation CertificateStoreLocation { get; set; }

        public StoreName CertificateStoreName { get; set; }

        public X509FindType CertificateX509FindType { get; set; }

        public string CertificateThumbPrint { get; set; }

        public string ClientCertificateThumbPrint { get; set; }

        public bool RequireClientCertificate { get; set; }

        public bool UseIntegrationHostServiceAddress { get; set; }

        public int Port { get; set; }

        public string ServiceName { get; set; }

        public bool Authentication { get; set; }

        public string AuthenticationUserName { get; set; }

        public string AuthenticationPassword { get; set; }

        public bool ExtractParameters { get; set; }

        public bool ExtractUrlSections { get; set; }

        /// <summary>
        /// HttpMethod and ClientIP are always present. Query-string entries are copied under their
        /// keys, then URL sections under their VariableName; later writes replace earlier ones, so
        /// a URL section named HttpMethod replaces the fixed entry.
        /// </summary>
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            var vc = new Dictionary<string, IVariableCreator>();

            vc["HttpMethod"] = new VariableCreator("HttpMethod", "POST", true, VariableTypes.System);
            vc["ClientIP"] = new VariableCreator("ClientIP", "127.0.0.1", true, VariableTypes.System);

            if (this.ExtractParameters)
            {
                foreach (var kp in this.QueryStringParameters)
                {
                    vc[kp.Key] = kp.Value;
                }
            }

            if (this.ExtractUrlSections)
            {
                foreach (var section in this.UrlSections)
                {
                    vc[section.VariableName] = section;
                }
            }

            return vc;
        }
    }
}
