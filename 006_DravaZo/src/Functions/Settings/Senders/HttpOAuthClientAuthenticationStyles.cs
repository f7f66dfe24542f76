using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Lists supported client authentication styles for OAuth token requests.
    /// </summary>
    public enum HttpOAuthClientAuthenticationStyles
    {
        /// <summary>
        /// Uses HTTP basic auth header.
        /// </summary>
        [Description("Basic auth header")]
        BasicAuthenticationHeader,

        /// <summary>
        /// Uses values in the request body.
        /// </summary>
        [Description("Request body")]
        RequestBody
    }
}
