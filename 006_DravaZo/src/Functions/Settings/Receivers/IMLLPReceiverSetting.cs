using DravaZo.Workflow.Functions;

namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// Setting to describe a receiver that hosts an endpoint to listen for MLLP messages
    /// </summary>
    public interface IMLLPReceiverSetting : IReceiverWithResponseSetting, IReceiverSetting, ISetting, IFunctionWithMessageSetting, ISettingWithActivities, ISettingWithFilters, ISettingCanBeDisabled, IWorkflowPattern, ISettingWithTransformers, IMLLPConnectionSetting
    {
        /// <summary>
        /// Whether to keep the connection open for batch transactions
        /// </summary>
        bool KeepConnectionOpen { get; set; }

        /// <summary>
        /// The time in milliseconds for the connection to be closed
        /// </summary>
        int ConnectionTimeoutMilliseconds { get; set; }

        /// <summary>
        /// Whether to use SSL
        /// </summary>
        bool UseSsl { get; set; }

        /// <summary>
        /// The thumbprint of the certificate to use
        /// </summary>
        string CertificateThumbPrint { get; set; }

        /// <summary>
        /// Whether to rely on the default SSL certificate assigned to the IntegrationHost
        /// </summary>
        bool UseDefaultSSLCertificate { get; set; }

        /// <summary>
        /// The thumbprint of the client certificate that this endpoint should expect
        /// </summary>
        string ClientCertificateThumbPrint { get; set; }

        /// <summary>
        /// Whether authentication is required. If so, this uses the first line of the message as the username and the second line as the password
        /// </summary>
        AuthenticationType AuthenticationType { get; set; }
    }
}
