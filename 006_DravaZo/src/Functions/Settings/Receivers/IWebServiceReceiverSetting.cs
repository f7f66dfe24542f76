using DravaZo.Functions.Settings.Senders;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Setting to describe a receiver that hosts an endpoint. 
    /// </summary>
    public interface IWebServiceReceiverSetting : IReceiverWithResponseSetting, IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers
    {
        /// <summary>
        /// Gets the full URL for this endpoint.
        /// </summary>
        /// <returns></returns>
        string GetURL();

        /// <summary>
        /// Gets the full URL for this endpoint from to allow for proxied servername.
        /// </summary>
        /// <param name="usePlusInsteadOfServerName">Whether to allow a 'proxied' servername</param>
        /// <returns></returns>
        string GetURL(bool usePlusInsteadOfServerName);

        /// <summary>
        /// Is SSL used on this endpoint
        /// </summary>
        bool UseSsl
        {
            get;
            set;
        }

        /// <summary>
        /// If true the http isLocalHostAllowed and httpLocalHostAllowdPort are also configured
        /// </summary>
        bool IncludeHttpLocalHostEndpoint
        {
            get;
            set;
        }

        /// <summary>
        /// The port to use for the local host endpoint
        /// </summary>
        int LocalHostEndpointPort
        {
            get;
            set;
        }

        /// <summary>
        /// Should the certificate be loaded from a file
        /// </summary>
        bool CertificateFromFile
        {
            get;
            set;
        }

        /// <summary>
        /// The path to the certificate if not loaded from terminal server store
        /// </summary>
        string CertificatePath
        {
            get;
            set;
        }

        /// <summary>
        /// The password for the certificate if not loaded from terminal server store
        /// </summary>
        string CertificatePassword
        {
            get;
            set;
        }

        /// <summary>
        /// The store location to look for the certificate
        /// </summary>
        StoreLocation CertificateStoreLocation
        {
            get;
            set;
        }

        /// <summary>
        /// The store name to look for the certificate
        /// </summary>
        StoreName CertificateStoreName
        {
            get;
            set;
        }

        /// <summary>
        /// The X509 find type to search by (thumbprint, subject name, etc)
        /// </summary>
        X509FindType CertificateX509FindType
        {
            get;
            set;
        }

        /// <summary>
        /// The thumbprint of the certificate if not loaded from file
        /// </summary>
        string CertificateThumbPrint
        {
            get;
            set;
        }

        /// <summary>
        /// The port for the service endpoint to listen to
        /// </summary>
        int Port
        {
            get;
            set;
        }

        /// <summary>
        /// The service name for the endpoint to listen to
        /// </summary>
        string ServiceName
        {
            get;
            set;
        }

        /// <summary>
        /// Whether authentication is necessary
        /// </summary>
        bool Authentication
        {
            get;
            set;
        }

        /// <summary>
        /// The username for authentication
        /// </summary>
        string AuthenticationUserName
        {
            get;
            set;
        }

        /// <summary>
        /// The password for authentication
        /// </summary>
        string AuthenticationPassword
        {
            get;
            set;
        }

        /// <summary>
        /// Whether to expect SOAP 1.2 messages
        /// </summary>
        bool UseSoap12
        {
            get;
            set;
        }

        /// <summary>
        /// Whether we should use the default SSL certificate provided by the IntegrationHost
        /// </summary>
        bool UseDefaultSSLCertificate { get; set; }
    }
}
