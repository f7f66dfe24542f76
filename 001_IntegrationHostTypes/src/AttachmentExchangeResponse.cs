/*
 * Carries a credential string together with the remote server's name and URL, all starting empty.
 */
namespace IntegrationHost.Types
{
    public sealed class AttachmentExchangeResponse
    {
        public string AttachmentCredential { get; set; } = string.Empty;
        public string RemoteServerName { get; set; } = string.Empty;
        public string RemoteServerUrl { get; set; } = string.Empty;
    }
}
