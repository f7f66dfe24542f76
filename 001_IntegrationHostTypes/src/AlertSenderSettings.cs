/*
 * Checks and copies the sender fields that belong to one alert method, SMTP email or REST call;
 * any other method is rejected.
 */
using System;

namespace IntegrationHost.Types
{
    public static class AlertSenderSettings
    {
        /// <summary>
        /// Returns null when the settings are usable for the method, otherwise a message for the
        /// user. A null settings object is reported before the method is looked at.
        /// </summary>
        public static string Validate(AlertMethods method, Alert settings)
        {
            if (settings == null) return "Sender settings are required.";
            if (method == AlertMethods.SmtpEmail)
            {
                // Server and from address must be non-blank and the port in 1–65535. Port 0, the
                // int default, fails.
                return !string.IsNullOrWhiteSpace(settings.SmtpServer) && !string.IsNullOrWhiteSpace(settings.FromEmailAddress) && settings.Port >= 1 && settings.Port <= 65535
                    ? null
                    : "Enter an SMTP server, from address and valid port.";
            }
            if (method == AlertMethods.CallRestApi)
            {
                Uri uri;
                return Uri.TryCreate(settings.Url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) && !string.IsNullOrWhiteSpace(settings.ContentType)
                    ? null
                    : "Enter an HTTP or HTTPS REST URL and content type.";
            }
            // Reached for Unknown and any other method value.
            return "Select SMTP Email or Call REST API.";
        }

        /// <summary>
        /// Copies only the fields of the chosen method, unlike Alert.CopyDeliveryFrom, which copies
        /// both sets. Any other method throws ArgumentException before anything is changed.
        /// </summary>
        public static void Copy(Alert target, Alert source, AlertMethods method)
        {
            if (method == AlertMethods.SmtpEmail)
            {
                target.FromEmailAddress = source.FromEmailAddress;
                target.SmtpServer = source.SmtpServer;
                target.Port = source.Port;
                target.UserName = source.UserName;
                target.Password = source.Password;
                target.EnableSSL = source.EnableSSL;
                target.PassCredentials = source.PassCredentials;
            }
            else if (method == AlertMethods.CallRestApi)
            {
                target.Url = source.Url;
                target.ContentType = source.ContentType;
            }
            else throw new ArgumentException("Select SMTP Email or Call REST API.");
        }
    }
}
