/*
 * Builds a client for the licence server: it reads the address from the shared settings, stops
 * when the address is blank, sets up the proxy from LicenseUseProxy, and gives the client a
 * 30-second timeout.
 */
using DravaZo.Functions.Settings.Senders;
using System;
using System.Net;

namespace DravaZo.LicenseService
{
    /// <summary>
    /// Builds the licence server client from the shared settings: the server address from the setting named
    /// LicenseServerUrlSetting, the proxy from LicenseUseProxy, LicenseProxyAddress/UserName/Password and
    /// LicenseUseDefaultCredentials.
    /// </summary>
    public static class LicenseProxy
    {
        public const string LicenseServerUrlSetting = "LicenseServerUrl";

        public static LicenseServiceClient GetLicenseService()
        {
            string url = SharedSettings.GetSetting(LicenseServerUrlSetting);
            if (string.IsNullOrWhiteSpace(url))
            {
                // A blank or whitespace address stops here, before any client is built.
                throw new InvalidOperationException("No licence server address is set. Put it in the shared setting '" + LicenseServerUrlSetting + "'.");
            }

            var options = new LicenseServiceClientOptions { Timeout = TimeSpan.FromSeconds(30) };
            // None leaves the proxy unset. ManualProxy builds a proxy from the address, with
            // either the process's default credentials or the stored user name and password. Any
            // other value uses the system proxy.
            switch (SharedSettings.LicenseUseProxy)
            {
                case ProxySettings.None:
                    break;
                case ProxySettings.ManualProxy:
                    options.Proxy = new WebProxy(SharedSettings.LicenseProxyAddress);
                    options.ProxyCredentials = SharedSettings.LicenseUseDefaultCredentials
                        ? CredentialCache.DefaultCredentials
                        : new NetworkCredential(SharedSettings.LicenseProxyUserName, SharedSettings.LicenseProxyPassword);
                    break;
                default:
                    options.UseDefaultProxy = true;
                    options.UseDefaultProxyCredentials = SharedSettings.LicenseUseDefaultCredentials;
                    break;
            }
            // Trims spaces and every trailing slash, then adds one, so the base address ends in
            // exactly one slash however many slashes the setting had.
            return new LicenseServiceClient(new Uri(url.Trim().TrimEnd('/') + "/"), options);
        }
    }
}
