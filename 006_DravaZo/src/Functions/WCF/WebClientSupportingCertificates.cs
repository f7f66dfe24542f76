/*
 * A WebClient that applies a timeout, optional pre-authentication and an optional client
 * certificate from the certificate store to every request it creates. A static helper also
 * configures a WebClient's proxy from settings.
 */
using DravaZo.Functions.Settings.Senders;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions.WCF
{
    public class WebClientSupportingCertificates : WebClient
    {
        public int TimeoutMilliseconds { get; set; } = 15000;

        public WebClientSupportingCertificates(int timeoutMilliseconds, bool useAuthenticationCertificate, string certificateThumbPrint, bool preAuthenticate)
        {
            // Zero means not set and becomes the 15-second default; other values, including
            // negatives, are passed to the request as given.
            if (timeoutMilliseconds == 0)
            {
                timeoutMilliseconds = 15000;
            }

            TimeoutMilliseconds = timeoutMilliseconds;
            UseAuthenticationCertificate = useAuthenticationCertificate;
            CertificateThumbPrint = certificateThumbPrint;
            PreAuthenticate = preAuthenticate;
        }

        public bool UseAuthenticationCertificate { get; set; }
        public string CertificateThumbPrint { get; set; }
        public bool PreAuthenticate { get; set; }

        /// <summary>
        /// Called by WebClient for each request. The timeout applies to every request type; the
        /// read/write timeout, pre-authentication and client certificate are applied only to HTTP
        /// requests.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = TimeoutMilliseconds;
            if (w is HttpWebRequest)
            {
                ((HttpWebRequest)w).ReadWriteTimeout = TimeoutMilliseconds;
                ((HttpWebRequest)w).PreAuthenticate = PreAuthenticate;
            }
            if (UseAuthenticationCertificate)
            {
                // The certificate is looked up by thumbprint again on every request.
                X509Certificate2 cert = EnvironmentFunctions.Instance.GetCertificateFromCertificateStore(CertificateThumbPrint);
                if (w is HttpWebRequest)
                {
                    (w as HttpWebRequest).ClientCertificates.Add(cert);
                    
                }                 
            }
            return w;
        }

        /// <summary>
        /// Only the three ProxySettings values handled here change the client. UseDefaultProxy
        /// makes the client send default credentials and leaves its proxy as it is. ManualProxy
        /// builds a proxy from the address and credentials, and the Uri constructor throws if the
        /// address is null or not an absolute URI. None removes the proxy so requests go direct.
        /// </summary>
        public static void SetWebClientProxy(WebClient client, ProxySettings useProxy, string proxyAddress, string proxyUserName, string proxyPassword)
        {
            if (useProxy == ProxySettings.UseDefaultProxy)
            {
                client.UseDefaultCredentials = true;
            }
            if (useProxy == ProxySettings.ManualProxy)
            {
                WebProxy proxy = new WebProxy();
                proxy.Address = new Uri(proxyAddress);
                proxy.Credentials = new NetworkCredential(proxyUserName, proxyPassword);
                proxy.UseDefaultCredentials = false;
                proxy.BypassProxyOnLocal = false;
                client.Proxy = proxy;
            }
            if (useProxy == ProxySettings.None)
            {
                client.Proxy = null;
            }
        }

    }
}
