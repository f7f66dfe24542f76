using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Lists the supported HTTP sender authentication modes.
    /// </summary>
    public enum HttpAuthenticationModes
    {
        /// <summary>
        /// No authentication.
        /// </summary>
        [Description("None")]
        None,

        /// <summary>
        /// HTTP basic authentication.
        /// </summary>
        [Description("Basic authentication")]
        Basic,

        /// <summary>
        /// OAuth 2.0 authentication.
        /// </summary>
        [Description("OAuth 2.0")]
        OAuth2
    }
}
