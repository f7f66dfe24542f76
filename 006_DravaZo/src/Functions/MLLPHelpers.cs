/*
 * Provides helpers for MLLP framing and for confirming a TLS certificate. WrapInFrame surrounds a
 * message's bytes with the connection's start and end markers. GetFrameIndex searches text for a
 * multi-character marker. The certificate helpers either check that a named certificate exists or
 * run an external helper program to produce a default certificate, then refresh the shared default
 * thumbprint.
 */
using DravaZo.Functions.Settings;
using DravaZo.Http;
using System;

namespace DravaZo.Functions
{
    public static class MLLPHelpers
    {
        /// <summary>
        /// Returns nothing: success means the certificate exists or was generated, and any failure
        /// is an exception.
        /// </summary>
        public static void GetCertificateWithoutElevation(string applicationId, string certificateThumbprint)
        {
            //Don't ever memory-cache the certificate as the certificate can be updated by an admin as the service runs
            GetCertificateFromMachine(applicationId, certificateThumbprint);
        }

        private static void GetCertificateFromMachine(string applicationId, string certificateThumbprint)
        {
            // With a thumbprint given, the only work is an existence check in the machine store,
            // and a missing certificate throws.
            if (!string.IsNullOrEmpty(certificateThumbprint))
            {
                //Service is running without admin privs so can't use the URL reservation method
                if (!Http.CertificateHelper.DoesCertificateExist(certificateThumbprint))
                {
                    throw new Exception($"Couldn't find certificate with thumbprint '{certificateThumbprint}' in the Local Machine, Certificate Store in the Personal folder.  Please either provide a different certificate thumbprint, locate and install certificate into the machines Computer Personal folder, or select the default DravaZo certificate.");
                }
                else
                {
                    return;
                }
            }
            else
            {
                // Without a thumbprint, the external helper program is run with the
                // GenerateDefaultCertificate argument; if its path cannot be found, the exception
                // names the application base folder.
                string UrlReservationAppPath = InstalledExecutableLocator.FindUrlBinderPath();
                if (string.IsNullOrWhiteSpace(UrlReservationAppPath))
                {
                    throw new Exception($"Could not locate the application UrlBinderForDravaZo.exe.\r\nPlease add it to\r\n{AppDomain.CurrentDomain.BaseDirectory}");
                }

                var arguments = $"GenerateDefaultCertificate";
                int exitCode;
                Helpers.ExecuteProcessAndGetTextString(UrlReservationAppPath, arguments, true, out exitCode);
                // Exit code 0 is success, after which the shared default thumbprint is reloaded so
                // callers see the new certificate.
                if (exitCode == 0)
                {
                    //No problems.  Process completed.
                    SharedSettings.DefaultSSLCertificateThumbprintRefresh();
                }
                else
                {
                    // On any other exit code, the text kept in SharedSettings.LastUrlBinderError
                    // is logged with the code and becomes the exception message.
                    var error = SharedSettings.LastUrlBinderError;
                    Log.Instance.Error($"GetCertificateFromMachine returned the exit code {exitCode.ToString()}. The error was '{error}'");
                    throw new Exception(error);
                }
            }
        }

        /// <summary>
        /// Both markers are encoded with the connection's MessageEncoding. The result is start,
        /// data, then end, in one new array.
        /// </summary>
        public static byte[] WrapInFrame(byte[] data, IMLLPConnectionSetting connection)
        {
            var frameStartBytes = connection.MessageEncoding.GetBytes(connection.FrameStart);
            var frameEndBytes = connection.MessageEncoding.GetBytes(connection.FrameEnd);
            // Example: a 1-byte start, 10 bytes of data and a 2-byte end give 13 bytes, with data
            // at offset 1 and the end at offset 11.
            int newMessageLength = data.Length + frameStartBytes.Length + frameEndBytes.Length;
            var framedData = new byte[newMessageLength];

            frameStartBytes.CopyTo(framedData, 0);
            data.CopyTo(framedData, frameStartBytes.Length);
            frameEndBytes.CopyTo(framedData, newMessageLength - frameEndBytes.Length);

            return framedData;
        }

        /// <summary>
        /// Returns the index of the first place at or after startPoint where frame's characters
        /// appear in a row, or -1 when frame[0] does not occur again. frame must hold at least one
        /// character.
        /// </summary>
        public static int GetFrameIndex(string data, int startPoint, char[] frame)
        {
            var match = -1;
            var found = true;
            var start = startPoint;
            while (found)
            {
                found = false;
                // Each pass looks for the next occurrence of the first marker character from
                // start.
                match = data.IndexOf(frame[0], start);
                if (match >= 0)
                {
                    for (var i = 1; i < frame.Length; i++)
                    {
                        if (data.IndexOf(frame[i], match) != (match + i))
                        {
                            found = true;
                            start = match + 1;
                        }
                    }
                }
            }
            return match;
        }
    }
}
