using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IntegrationHost.Server
{
    public static class CertificatePinning
    {
        /// <summary>
        /// Starts the SSL Certificate pinning manager
        /// </summary>
        public static void Start()
        {
            if (ServicePointManager.ServerCertificateValidationCallback != null)
                ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) => ServerCertificateValidationCallbackHandler(sender, certificate, chain, sslPolicyErrors);
        }

        /// <summary>
        /// Server Certificate Validation Callback Handler
        /// </summary>
        public static bool ServerCertificateValidationCallbackHandler(object send, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            var httpRequest = send as HttpRequestMessage;
            var httpWebRequest = send as HttpWebRequest;

            // If the http request is empty or is not a valid HttpWeb request, then stop
            if (httpRequest == null && httpWebRequest == null) return sslPolicyErrors == SslPolicyErrors.None;

            string host = "";

            if (httpWebRequest != null) host = httpWebRequest.Host;
            if (httpRequest != null) host = httpRequest.RequestUri.Host;

            string publicKey = certificate.GetPublicKeyString();
            return false;
        }
    }
}
