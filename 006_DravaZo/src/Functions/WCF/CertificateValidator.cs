/*
 * Installs a process-wide server certificate check on ServicePointManager and lets the host choose
 * whether rejected certificates are logged and shown to the user.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Functions.WCF
{
    public static class CertificateValidator
    {
        public static void StartValidating()
        {
            // Uses +=, so each call to StartValidating adds another handler.
            ServicePointManager.ServerCertificateValidationCallback += (send, certificate, chain, sslPolicyErrors) =>
            {
                // Checks run in order: SMTP clients pass straight through, then any certificate
                // with no policy errors, then one whose thumbprint equals the shared default
                // thumbprint. Anything else is rejected.
                if (send is SmtpClient)
                {
                    // Leave cert validation to the caller when they're using an SmtpSender
                    return true;
                }
                if (sslPolicyErrors == SslPolicyErrors.None)
                {
                    return true;
                }
                if ((certificate as X509Certificate2)?.Thumbprint == SharedSettings.DefaultSSLCertificateThumbprint)
                {
                    return true;
                }
                // The warning and user message are optional and do not change the outcome; the
                // certificate is still rejected.
                if (WarnAboutInvalidCertificates)
                {
                    Log.Instance.Warn("The SSL certificate did not pass validation due to '" + sslPolicyErrors.ToString() + "'." +
                                      "\r\nIf you do not trust the source of this service you should not use it.");
                    if (ShowMessageToUserHandler != null)
                    {
                        ShowMessageToUserHandler.Invoke("The servers SSL certificate did not pass validation." +
                                                        "\r\n\r\nInvalid due to '" + sslPolicyErrors.ToString() + "'." +
                                                        "\r\n\r\nIf you do not trust the source of this service you should not use it.");
                    }
                }

                return false;
            };
        }
        /// <summary>
        /// Invoked only when set and when WarnAboutInvalidCertificates is true.
        /// </summary>
        public static Action<string> ShowMessageToUserHandler { get; set; }
        public static bool WarnAboutInvalidCertificates { get; set; }

        /// <summary>
        /// Keys are compared ignoring case.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> UrlCertificateMessages = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
