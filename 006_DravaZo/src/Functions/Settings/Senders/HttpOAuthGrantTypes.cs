using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// Lists supported OAuth grant types for the HTTP sender.
    /// </summary>
    public enum HttpOAuthGrantTypes
    {
        /// <summary>
        /// Uses the client credentials grant.
        /// </summary>
        [Description("Client credentials")]
        ClientCredentials
    }
}
