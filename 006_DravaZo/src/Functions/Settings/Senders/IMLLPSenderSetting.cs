using DravaZo.Workflow.Functions;
using System.ComponentModel;
using System.Net.Security;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Setting to describe a sender function that will send a HL7 MLLP message
    /// </summary>
    public interface IMLLPSenderSetting : ISenderWithResponseSetting, ISenderSetting, IActivitySetting, ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled, IFunctionWithMessageSetting, IMLLPConnectionSetting
    {
        /// <summary>
        /// Should we wait for a response before continuing?
        /// </summary>
        bool WaitForResponse { get; set; }

        /// <summary>
        /// Should we use the response from the server or just return the outgoing message
        /// </summary>
        bool UseResponse { get; set; }

        /// <summary>
        /// Whether to keep the connection open for batch transactions
        /// </summary>
        bool KeepConnectionOpen { get; set; }

        /// <summary>
        /// The time in Seconds for the connection to wait before timing out.
        /// </summary>
        int TimeoutSeconds { get; set; }

        /// <summary>
        /// The encoding to use the transform the sent message
        /// </summary>
        string Encoding { get; set; }

        /// <summary>
        /// Whether to use SSL
        /// </summary>
        bool UseSsl { get; set; }

        /// <summary>
        /// Whether authentication is required: Sends the username then password as the first two lines of the MLLP Message
        /// </summary>
        [DefaultValue(AuthenticationType.None)]
        AuthenticationType AuthenticationType { get; set; }

        /// <summary>
        /// The certificate to use for authentication, when the receiver expects a client certificate.
        /// </summary>
        string AuthenticationCertificateThumbprint { get; set; }
    }
}
