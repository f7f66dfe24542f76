using DravaZo.Functions.WCF;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will send a WCF web service message. 
    /// </summary>
    public interface IWebServiceSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
    {
        /// <summary>
        /// Should we wait for a response before continuing?
        /// </summary>
        bool WaitForResponse { get; set; }

        /// <summary>
        /// The URL of the server to send it to
        /// </summary>
        string Server { get; set; }

        /// <summary>
        /// The URL of the wsdl, if loading dynamically
        /// </summary>
        string? Wsdl { get; set; }

        /// <summary>
        /// The name of the service
        /// </summary>
        string ServiceName { get; set; }

        /// <summary>
        /// The Action to send in the Soap header (if manually configured)
        /// </summary>
        string Action { get; set; }

        /// <summary>
        /// Wether to use Soap 1.2 (true) or 1.1 (false)
        /// </summary>
        bool UseSoap12 { get; set; }

        /// <summary>
        /// Whether the credentials are embedded the soap message
        /// </summary>
        bool PassAuthenticationInSoapHeader { get; set; }

        /// <summary>
        /// The operation to send
        /// </summary>
        WebServiceOperation Operation { get; set; }

        /// <summary>
        /// Whether to use a custom method or automatically generate it on the fly
        /// </summary>
        bool ManualConfiguration { get; set; }

        /// <summary>
        /// Whether authentication is required
        /// </summary>
        bool Authentication { get; set; }

        /// <summary>
        /// Username (if it needs one)
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Password (if it needs one)
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// Whether to use a certificate for authentication
        /// </summary>
        bool UseAuthenticationCertificate { get; set; }

        /// <summary>
        /// THe cert to use for authentication
        /// </summary>
        string AuthenticationCertificateThumbprint { get; set; }

        /// <summary>
        /// Whether to preauthenticate (non digest basic auth)
        /// </summary>
        bool PreAuthenticate { get; set; }

        /// <summary>
        /// Whether to use a proxy
        /// </summary>
        ProxySettings UseProxy { get; set; }

        /// <summary>
        /// Proxy Address
        /// </summary>
        string ProxyAddress { get; set; }

        /// <summary>
        /// Username for proxy
        /// </summary>
        string ProxyUserName { get; set; }

        /// <summary>
        /// Password for proxy
        /// </summary>
        string ProxyPassword { get; set; }

        /// <summary>
        /// timeout waiting for a response
        /// </summary>
        int TimeoutSeconds { get; set; }

        /// <summary>
        /// Force to use default system credentials
        /// </summary>
        bool UseDefaultCredentials { get; set; }

        /// <summary>
        /// The text encoding of the request and response
        /// </summary>
        System.Text.Encoding MessageEncoding { get; }
    }

    /// <summary>
    /// Options to use as proxy settings
    /// </summary>
    public enum ProxySettings
    {
        /// <summary>
        /// The Default Proxy on the IntegrationHost server
        /// </summary>
        UseDefaultProxy,
        /// <summary>
        /// A manually configured proxy (for a specific user on the server)
        /// </summary>
        ManualProxy,
        /// <summary>
        /// No Proxy
        /// </summary>
        None
    }
}
