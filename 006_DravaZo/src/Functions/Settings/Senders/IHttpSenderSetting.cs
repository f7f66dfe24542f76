using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will send an HTTP message. 
    /// </summary>
    public interface IHttpSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting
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
        /// The HTTP method to use
        /// </summary>
        HttpMethods Method { get; set; }

        /// <summary>
        /// The content type to set for the headers
        /// </summary>
        string ContentType { get; set; }

        /// <summary>
        /// Whether authentication is required
        /// </summary>
        bool Authentication { get; set; }

        /// <summary>
        /// The authentication mode to use when authentication is enabled.
        /// </summary>
        HttpAuthenticationModes AuthenticationMode { get; set; }

        /// <summary>
        /// Username (if it needs one)
        /// </summary>
        string UserName { get; set; }

        /// <summary>
        /// Password (if it needs one)
        /// </summary>
        string Password { get; set; }

        /// <summary>
        /// URL processed for run time values and variables
        /// </summary>
        string ServerRuntimeValue(WorkflowInstance workflowInstance);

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
        /// Headers to apply
        /// </summary>
        List<DatabaseSettingParameter> Headers
        {
            get;
            set;
        }

        /// <summary>
        /// OAuth settings used when <see cref="AuthenticationMode"/> is <see cref="HttpAuthenticationModes.OAuth2"/>.
        /// </summary>
        HttpOAuthSettings OAuthSettings { get; set; }

        /// <summary>
        /// The encoding to use the transform the sent message
        /// </summary>
        string Encoding { get; set; }
    }
}
