/*
 * Holds the settings for a receiver that exposes a web service endpoint: port, service name, SSL
 * and certificate options, and authentication credentials. The constructor sets defaults for most
 * of these. GetURL overloads combine scheme, host, port and service name into an address, and
 * Details builds a short summary from the same values.
 */
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using DravaZo.Dialogs;
using DravaZo.Functions.Settings.Transformers;
using Newtonsoft.Json;

namespace DravaZo.Functions.Settings.Receivers
{
    [Serializable]
    public class WebServiceReceiverSetting : ReceiverWithResponseSetting, IWebServiceReceiverSetting
    {
        /// <summary>
        /// The defaults are plain HTTP on port 8080 and a second port of 8081. The certificate is
        /// taken from a file with an empty path and password, and the store search is
        /// LocalMachine/My by thumbprint.
        /// </summary>
        public WebServiceReceiverSetting()
            : base()
        {
            UseSsl = false;
            IncludeHttpLocalHostEndpoint = false;
            CertificateFromFile = true;
            CertificatePath = "";
            CertificatePassword = "";
            CertificateStoreLocation = StoreLocation.LocalMachine;
            CertificateStoreName = StoreName.My;
            CertificateX509FindType = X509FindType.FindByThumbprint;
            CertificateThumbPrint = "";

            Port = 8080;
            LocalHostEndpointPort = 8081;
            ServiceName = "DravaZo";
            Authentication = false;
            AddIncomingMessageToCurrentTab = true;
            TransformersNotAvailable = false;
            ReturnCustomResponse = true;
        }

        /// <summary>
        /// This override only delegates to the base property, so that the DefaultValue(true)
        /// attribute can be attached to it.
        /// </summary>
        [System.ComponentModel.DefaultValue(true)]
        public override bool ReturnCustomResponse
        {
            get { return base.ReturnCustomResponse; }
            set { base.ReturnCustomResponse = value; }
        }

        [System.ComponentModel.DefaultValue(true)]
        public bool UseDefaultSSLCertificate { get; set; } = true;

        public override string Name { get; set; }

        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditWebServiceReceiverConnectionSetting";
            }
        }

        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Receivers.WebServiceReceiver";
            }
        }

        public override string Details
        {
            get
            {
                string servicename = "Web Service";
                // A null or whitespace ServiceName falls back to "Web Service". For example, a
                // ServiceName of "DravaZo" on port 8080 gives "Receive <message type description>
                // with DravaZo WCF:8080".
                if (!string.IsNullOrWhiteSpace(this.ServiceName))
                {
                    servicename = this.ServiceName;
                }
                return "Receive " + Helpers.GetEnumDescription(this.MessageType) + " with " + Helpers.TruncateString(servicename, 30) + " WCF:" + this.Port;
            }
        }

        /// <summary>
        /// Both instance overloads pass this object's UseSsl, Port and ServiceName to the static
        /// builder.
        /// </summary>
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
            string servername = Environment.MachineName;
            string prepend = "http";
            if (useSsl)
            {
                prepend = "https";
            }

            return String.Format("{0}://{1}:{2}/{3}", prepend, usePlusInsteadOfServerName ? "+" : servername, port, serviceName);
        }

        public override string ConnectionTypeName
        {
            get
            {
                return "WebService";
            }
        }

        public bool UseSsl { get; set; }

        public bool IncludeHttpLocalHostEndpoint { get; set; }

        public int LocalHostEndpointPort { get; set; }

        [System.ComponentModel.DefaultValue(true)]
        public bool CertificateFromFile { get; set; }
        public string CertificatePath { get; set; }
        public string CertificatePassword { get; set; }
        public StoreLocation CertificateStoreLocation { get; set; }
        public StoreName CertificateStoreName { get; set; }
        public X509FindType CertificateX509FindType { get; set; }
        public string CertificateThumbPrint { get; set; }
        public int Port { get; set; }
        public string ServiceName { get; set; }
        public bool Authentication { get; set; }
        /// <summary>
        /// The constructor does not set these two credentials, so both stay null until they are
        /// assigned.
        /// </summary>
        public string AuthenticationUserName { get; set; }
        public string AuthenticationPassword { get; set; }
        public bool UseSoap12 { get; set; }
    }
}
