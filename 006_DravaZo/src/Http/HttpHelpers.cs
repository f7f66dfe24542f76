/*
 * Manages Windows HTTP.sys URL reservations (urlacl) and SSL certificate-to-port bindings so a
 * listener can open URLs without administrator rights, by running netsh and reading its text
 * output. The entry points first check whether the existing reservation and binding already fit
 * the URL and application id. If they do not, one path passes the work to an external binder
 * executable and the other runs netsh directly. Netsh output is stripped of spaces and searched
 * for fixed markers to learn whether a port is bound, which application id owns it and which
 * certificate hash it uses. An empty thumbprint means the default certificate, whose thumbprint is
 * kept in SharedSettings and generated on demand when none is stored.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using DravaZo;

namespace DravaZo.Http
{
    public static class HttpHelpers
    {
        /// <summary>
        /// Kept lowercase because every comparison lowercases the caller's id before comparing it
        /// with these values. They are also matched inside netsh output as "ApplicationID:{guid}".
        /// </summary>
        public const string AssemblyGuidForDravaZo = "d6928ca8-e8bc-4ff7-9099-85a168c96061";
        public const string AssemblyGuidForIntegrationHost = "c5198a6b-9e11-4535-a634-2b47154dcfc5";

        public static void EnableUrlToBeOpenedWithoutElevation(string url, string applicationId)
        {
            // An empty thumbprint is passed on, which the later checks and bindings treat as "use
            // the default certificate".
            EnableUrlToBeOpenedWithoutElevation(url, applicationId, "");
        }

        /// <summary>
        /// Will ensure that the URL is able to be opened without elevation.
        /// </summary>
        public static void EnableUrlToBeOpenedWithoutElevation(string url, string applicationId, string certificateThumbprint)
        {
            if (!url.EndsWith("/", StringComparison.Ordinal))
            {
                url += "/";
            }

            // The external binder is started only when the reservation or the SSL binding does not
            // already fit, so repeated calls do nothing once the machine is configured.
            if (!IsUrlAbleToBeOpenedWithoutElevation(url, applicationId, certificateThumbprint))
            {
                ElevateAndEnableUrlToBeOpenedWithoutElevation(url, applicationId, certificateThumbprint);
            }
        }

        public static void WithoutElevatingEnableUrlToBeOpenedWithoutElevation(string url, string applicationId)
        {
            WithoutElevatingEnableUrlToBeOpenedWithoutElevation(url, applicationId, "");
        }

        public static void WithoutElevatingEnableUrlToBeOpenedWithoutElevation(string url, string applicationId, string certificateThumbprint)
        {
            if (!url.EndsWith("/", StringComparison.Ordinal))
            {
                url += "/";
            }

            // Runs netsh in this process instead of starting the binder. The reservation is for
            // the Everyone account, and a certificate is bound only for https URLs.
            if (!IsUrlRegisteredForNonAdministrators(url))
            {
                AddUrlRegistrationForNonAdministators(url);
            }

            if (IsUrlSsl(url))
            {
                BindPortToCertificate(GetPortFromUrl(url), applicationId, certificateThumbprint);
            }
        }

        private static void ElevateAndEnableUrlToBeOpenedWithoutElevation(string url, string applicationId)
        {
            ElevateAndEnableUrlToBeOpenedWithoutElevation(url, applicationId, "");
        }

        private static void ElevateAndEnableUrlToBeOpenedWithoutElevation(string url, string applicationId, string certificateThumbprint)
        {
            // Checks that a caller-supplied certificate exists before the binder process is
            // started. An empty thumbprint skips this check.
            if (!string.IsNullOrEmpty(certificateThumbprint) && !CertificateHelper.DoesCertificateExist(certificateThumbprint))
            {
                throw new Exception("Couldn't find certificate with thumbprint '" + certificateThumbprint + "' in the Local Machine, Certificate Store in the Personal folder.  Please either provide a different certificate thumbprint, locate and install certificate into the machines Computer Personal folder, or select the default DravaZo certificate.");
            }

            string urlBinderPath = InstalledExecutableLocator.FindUrlBinderPath();
            if (string.IsNullOrWhiteSpace(urlBinderPath))
            {
                throw new Exception("Could not locate the application UrlBinderForDravaZo.exe.\r\nPlease add it to\r\n" + AppDomain.CurrentDomain.BaseDirectory);
            }

            // Arguments are space-separated key=value pairs. With the default certificate the pair
            // is "thumbprint=" with no value.
            string arguments = $"url={url} applicationId={applicationId} thumbprint={certificateThumbprint}";
            int exitCode = 0;
            Helpers.ExecuteProcessAndGetTextString(urlBinderPath, arguments, true, out exitCode);
            // Exit code 0 means success, and the default thumbprint is then reloaded through
            // SharedSettings. On any other code, the message comes from
            // SharedSettings.LastUrlBinderError and is logged and thrown; the process output is
            // not used.
            if (exitCode == 0)
            {
                SharedSettings.DefaultSSLCertificateThumbprintRefresh();
            }
            else
            {
                string errMsg = SharedSettings.LastUrlBinderError;
                Log.Instance.Error("ElevateAndEnableUrlToBeOpenedWithoutElevation returned the exit code " + exitCode + ". The error was '" + errMsg + "'");
                throw new Exception(errMsg);
            }
        }

        public static bool IsUrlAbleToBeOpenedWithoutElevation(string url, string applicationId, string certificateThumbprint)
        {
            //To remove HTTPListener errors of ==> Prefix + is not registered. It was originally registered with 12345. Please replace 12345 with + in urlacl registration.
            if (IsLocalHostUrl(url))
            {
                // For a localhost URL, any reservation of the same path and port under "*", "+" or
                // the machine name, in either scheme, makes the URL count as not openable. This is
                // the conflict described in the comment above. The localhost URL itself is never
                // looked up, because AddUrlRegistrationForNonAdministators also never registers
                // it.
                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttp(ReplaceDomainInUrl(url, "*"))))
                {
                    return false;
                }

                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttps(ReplaceDomainInUrl(url, "*"))))
                {
                    return false;
                }

                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttp(ReplaceDomainInUrl(url, "+"))))
                {
                    return false;
                }

                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttps(ReplaceDomainInUrl(url, "+"))))
                {
                    return false;
                }

                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttp(ReplaceDomainInUrl(url, Environment.MachineName))))
                {
                    return false;
                }

                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttps(ReplaceDomainInUrl(url, Environment.MachineName))))
                {
                    return false;
                }
            }
            else
            {
                // A URL that is not localhost must itself already be reserved.
                if (!IsUrlRegisteredForNonAdministrators(url))
                {
                    return false;
                }
            }

            if (IsUrlSsl(url))
            {
                string certificateBindingDetails = GetSslCertificateBindingDetailsForPort(GetPortFromUrl(url));
                if (GetIsBoundFromSslCertificateBindingDetails(certificateBindingDetails))
                {
                    // A binding owned by an unknown application, or by one of the known
                    // applications under a different id, counts as not openable.
                    MyAssemblies assemblyInfo = GetAssemblyFromSslCertificateBindingDetails(certificateBindingDetails);
                    if (assemblyInfo == MyAssemblies.UnknownAssembly)
                    {
                        return false;
                    }
                    else if (assemblyInfo == MyAssemblies.IntegrationHost && applicationId.ToLower() != AssemblyGuidForIntegrationHost)
                    {
                        return false;
                    }
                    else if (assemblyInfo == MyAssemblies.DravaZo && applicationId.ToLower() != AssemblyGuidForDravaZo)
                    {
                        return false;
                    }
                    else if (string.IsNullOrEmpty(certificateThumbprint))
                    {
                        // With no thumbprint given, the default thumbprint is compared instead.
                        // Having no stored default means the binding cannot be confirmed.
                        certificateThumbprint = SharedSettings.DefaultSSLCertificateThumbprint;
                        if (certificateThumbprint == null)
                        {
                            return false;
                        }
                    }

                    // Compared case-insensitively. If the binding text has no hash, the other side
                    // is "NotFound" and the check fails.
                    if (certificateThumbprint.ToLower() != GetThumbprintFromSslCertificateBindingDetails(certificateBindingDetails).ToLower())
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The EntryAssembly's GUID
        /// </summary>
        public static string AssemblyGuid
        {
            get
            {
                // GetEntryAssembly can return null when the process was not started from a managed
                // executable. Inside an Azure role the IntegrationHost id is used instead of
                // throwing.
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                if (assembly == null)
                {
                    if (IsAzureWorker)
                    {
                        return AssemblyGuidForIntegrationHost;
                    }
                    else
                    {
                        throw new Exception("Could not determine the entry assembly.  Please contact DravaZo Support with this error.");
                    }
                }
                object[] attributes = assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
                if (attributes.Length == 0)
                {
                    throw new Exception("Could not determine the entry assembly, you need to add an [assembly: Guid(\"yourguid\")] attribute to the assemblyInfo.cs.  Please contact DravaZo Support if you are experiencing this error as a user.");
                }
                // Returned in uppercase. Comparisons against the lowercase constants lowercase it
                // first.
                return ((System.Runtime.InteropServices.GuidAttribute)attributes[0]).Value.ToUpper();
            }
        }

        /// <summary>
        /// Returns true when running within an Azure role (the RoleRoot environment variable is set).
        /// </summary>
        private static bool IsAzureWorker
        {
            get
            {
                // Azure roles set RoleRoot, so any non-empty value is taken to mean this process
                // runs inside one.
                return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RoleRoot"));
            }
        }

        /// <summary>
        /// The EntryAssembly's Name e.g. DravaZo
        /// </summary>
        public static string AssemblyName
        {
            get
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetEntryAssembly();
                if (assembly == null)
                {
                    throw new Exception("Could not determine the entry assembly.  Please contact DravaZo Support with this error.");
                }
                // Only the simple name is returned, without version or culture.
                return assembly.GetName().Name;
            }
        }

        /// <summary>
        /// Binds a port to a certificate.  The assemblyGuid can be obtained using HttpHelpers.AssemblyGuid.  This method uses the default DravaZo certificate.
        /// </summary>
        /// <param name="port">The port to bind</param>
        /// <param name="assemblyGuid">the guid of the assembly</param>
        public static void BindPortToCertificate(int port, string assemblyGuid)
        {
            // The empty thumbprint selects the default certificate, and one is generated if none
            // is stored yet.
            BindPortToCertificate(port, assemblyGuid, "");
        }

        public static void GenerateDefaultCertificateForTls()
        {
            // The new certificate is added to the store and its thumbprint becomes the stored
            // default.
            GenerateDravaZoDefaultCertificate();
        }

        /// <summary>
        /// Binds a port to a certificate.  The assemblyGuid can be obtained using HttpHelpers.AssemblyGuid
        /// </summary>
        /// <param name="port">The port to bind</param>
        /// <param name="assemblyGuid">the guid of the assembly</param>
        /// <param name="thumbprint">The certificate thumbprint, if empty, the default certificate will be used.</param>
        public static void BindPortToCertificate(int port, string assemblyGuid, string thumbprint)
        {
            X509Certificate2 cert = null;

            // Resolution order: the caller's thumbprint, then the stored default, then a newly
            // generated certificate. Only the generated case already holds the certificate object,
            // so the store lookup below is skipped for it.
            if (string.IsNullOrEmpty(thumbprint))
            {
                thumbprint = SharedSettings.DefaultSSLCertificateThumbprint;
                if (string.IsNullOrEmpty(thumbprint))
                {
                    cert = GenerateDravaZoDefaultCertificate();
                    thumbprint = SharedSettings.DefaultSSLCertificateThumbprint;
                }
            }

            if (cert == null)
            {
                using X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // The Local Machine Personal store is searched. Passing validOnly false means
                // expired or untrusted certificates are found too.
                X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                if (certs.Count > 0)
                {
                    cert = certs[0];
                }
                if (cert == null)
                {
                    throw new Exception("Could not find certificate with thumbprint '" + thumbprint + "' in the Local Machine, Certificate Store in the Personal folder.  Please either provide a different certificate thumbprint, locate and install certificate into the machines Computer Personal folder, or select the default DravaZo certificate.");
                }
            }

            // No console window is opened here on failure; only the exception reports the error.
            BindPortToCertificate(port, cert, assemblyGuid, false);
        }

        public static void BindPortToCertificate(int port, StoreLocation storeLocation, StoreName storeName, X509FindType x509FindType, string thumbPrint, string password, string assemblyGuid, bool openCmdWindowOnFailure)
        {
            using X509Store store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadOnly);
            // The first match is used, and no match throws with the store location in the message.
            X509Certificate2Collection certs = store.Certificates.Find(x509FindType, thumbPrint, false);
            if (certs.Count > 0)
            {
                BindPortToCertificate(port, certs[0], assemblyGuid, openCmdWindowOnFailure);
            }
            else
            {
                throw new Exception("Certificate not found in " + Helpers.GetEnumDescription(storeLocation) + " with thumbprint " + thumbPrint + ".  Please add the certificate or change the workflow to use the default certificate.");
            }
        }

        public static void BindPortToCertificate(int port, string certPath, string password, string assemblyGuid, bool openCmdWindowOnFailure)
        {
            // Loads the certificate and its private key from a file such as a PFX, using the given
            // password.
            X509Certificate2 cert = new X509Certificate2(certPath, password);
            cert = new X509Certificate2(certPath, password);
            BindPortToCertificate(port, cert, assemblyGuid, openCmdWindowOnFailure);
        }

        /// <summary>
        /// Reads the current binding for the port first. If it already has the same application id
        /// and certificate hash, nothing is run, so repeated calls do not fail with netsh error
        /// 183. A binding by one of the known applications with a different id or hash is deleted
        /// and added again. A binding by any other application throws.
        /// </summary>
        private static void BindPortToCertificate(int port, X509Certificate2 certificate, string assemblyGuid, bool openCmdWindowOnFailure)
        {
            bool alreadyBound = false;
            string certificateBindingDetails = GetSslCertificateBindingDetailsForPort(port);
            if (GetIsBoundFromSslCertificateBindingDetails(certificateBindingDetails))
            {
                alreadyBound = true;
                // If the binding is different to what we want, let's delete it first.
                bool deleteBindingFirst = false;
                MyAssemblies assemblyInfo = GetAssemblyFromSslCertificateBindingDetails(certificateBindingDetails);
                if (assemblyInfo == MyAssemblies.UnknownAssembly)
                {
                    throw new Exception("Cannot bind the SSL certificate to this port because another application is already bound here.");
                }
                else if (assemblyInfo == MyAssemblies.IntegrationHost && assemblyGuid.ToLower() != AssemblyGuidForIntegrationHost)
                {
                    deleteBindingFirst = true;
                }
                else if (assemblyInfo == MyAssemblies.DravaZo && assemblyGuid.ToLower() != AssemblyGuidForDravaZo)
                {
                    deleteBindingFirst = true;
                }

                // For example, if port 8443 is bound to the same application with hash AB12 and
                // the new certificate is CD34, the binding is deleted and re-added with CD34.
                if (certificate.Thumbprint.ToLower() != GetThumbprintFromSslCertificateBindingDetails(certificateBindingDetails).ToLower())
                {
                    deleteBindingFirst = true;
                }

                if (deleteBindingFirst)
                {
                    alreadyBound = false;
                    DeletePortBindingToCertificate(port);
                }
            }

            if (!alreadyBound)
            {
                string netShExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
                string arguments = $"http add sslcert ipport=0.0.0.0:{port} certhash={certificate.Thumbprint} appid={{{new Guid(assemblyGuid)}}}";

                int exitCode = 0;
                Helpers.ExecuteProcessAndGetTextString(netShExe, arguments, out exitCode);
                if (exitCode > 0)
                {
                    // cmd /K runs the same netsh command in a window that stays open, so the user
                    // can read netsh's own error text.
                    if (openCmdWindowOnFailure)
                    {
                        Process process = new Process();
                        process.StartInfo.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "cmd.exe");
                        process.StartInfo.Arguments = $"/K netsh.exe " + arguments;
                        process.Start();
                    }

                    throw new Exception("Failed to bind port " + port + ".  Please run this command line in an elevated console to view the error if not already displayed.\r\n\r\n" + netShExe + " " + arguments + "\r\n\r\nCtrl+c copies this message\r\n\r\n\r\nCommon Errors and Solutions:\r\n\r\n*SSL Certificate add failed, Error: 1312 A specified logon session does not exist - Your certificate might not be installed.  Double click the certificate file to import. Make sure it is imported to Local Machine under the Personal store.\r\n\r\n*SSL Certificate add failed, Error: 183 Cannot create a file when that file already exists. - Have you already registered this certificate here?  Veiw the existing registrations and remove it with this if you need to.\r\nnetsh http delete sslcert ipport=0.0.0.0:" + port + "\r\nIt could be that the certificate is already bound here correctly and might already work.  Try it.  If all else fails, try another port.\r\n\r\n*SSL Certificate add failed, Error: 1312 - Shift the certificate into the Personal certificate store.");
                }
            }
        }

        private static X509Certificate2 GenerateDravaZoDefaultCertificate()
        {
            // Storing the thumbprint as the default is what lets later calls with an empty
            // thumbprint reuse this certificate instead of generating another.
            X509Certificate2 cert = CertificateHelper.GenerateSslCertificate();
            CertificateHelper.AddToCertificateStore(cert);
            SharedSettings.DefaultSSLCertificateThumbprint = cert.Thumbprint;
            return cert;
        }

        public static X509Certificate2 GenerateClientCertificate(string certificateName)
        {
            X509Certificate2 cert = CertificateHelper.GenerateClientCertificate(certificateName);
            // Client certificates go to the Current User Personal store, unlike server
            // certificates, which go to the Local Machine store.
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.MaxAllowed);
            store.Add(cert);
            store.Close();
            return cert;
        }

        public static void DeletePortBindingToCertificate(int port)
        {
            string netShExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            string arguments = $"http delete sslcert ipport=0.0.0.0:{port}";
            int exitCode = 0;
            string errorText = Helpers.ExecuteProcessAndGetTextString(netShExe, arguments, out exitCode);

            if (exitCode > 0)
            {
                // Netsh output is used as the message when there is any. Otherwise the hint
                // assumes the failure was caused by missing administrator rights.
                throw new Exception("Failed to delete port binding " + port + ". '" + (string.IsNullOrEmpty(errorText) ? "You need to be running as an administrator (local system)" : errorText) + "'");
            }
        }

        private static string GetSslCertificateBindingDetailsForPort(int port)
        {
            string netShExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            string arguments = $"http show sslcert ipport=0.0.0.0:" + port;

            string text = Helpers.ExecuteProcessAndGetTextString(netShExe, arguments).ToString().Replace(" ", "");
            return text;
        }

        private static bool GetIsBoundFromSslCertificateBindingDetails(string text)
        {
            // Netsh reports a missing binding with this message, so it is checked before looking
            // for the listed IP:port entry.
            if (text.IndexOf("Thesystemcannotfindthefilespecified.", StringComparison.InvariantCultureIgnoreCase) > 0)
            {
                return false;
            }

            if (text.IndexOf("IP:port:0.0.0.0:", StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// NotBound is returned only when the not-found message is present. Any other binding with
        /// an application id not listed here is UnknownAssembly.
        /// </summary>
        private enum MyAssemblies
        {
            NotBound,
            UnknownAssembly,
            DravaZo,
            IntegrationHost
        }

        private static MyAssemblies GetAssemblyFromSslCertificateBindingDetails(string text)
        {
            // The text is stripped of spaces again, so this method also works with raw netsh
            // output.
            text = text.ToString().Replace(" ", "");
            if (text.IndexOf("Thesystemcannotfindthefilespecified.", StringComparison.InvariantCultureIgnoreCase) > 0)
            {
                return MyAssemblies.NotBound;
            }

            // The match ignores case, so netsh's casing of the GUID does not matter.
            if (text.IndexOf("ApplicationID:{" + AssemblyGuidForIntegrationHost + "}", StringComparison.InvariantCultureIgnoreCase) > 0)
            {
                return MyAssemblies.IntegrationHost;
            }
            else if (text.IndexOf("ApplicationID:{" + AssemblyGuidForDravaZo + "}", StringComparison.InvariantCultureIgnoreCase) > 0)
            {
                return MyAssemblies.DravaZo;
            }
            return MyAssemblies.UnknownAssembly;
        }

        private static string GetThumbprintFromSslCertificateBindingDetails(string text)
        {
            // "NotFound" is returned when there is no hash. It never equals a real thumbprint, so
            // the callers' comparisons fail.
            string result = "NotFound";
            int startPos = text.IndexOf("CertificateHash:", StringComparison.InvariantCultureIgnoreCase);
            if (startPos > 0)
            {
                // The hash runs to the next carriage return, or to the end of the text. For
                // example, "CertificateHash:ab12\r\n" gives "ab12".
                int endPos = text.IndexOf("\r", startPos);

                if (endPos == -1)
                {
                    endPos = text.Length;
                }
                startPos += "CertificateHash:".Length;
                result = text.Substring(startPos, endPos - startPos);
            }
            return result;
        }

        public static bool IsUrlSsl(string url)
        {
            return url.ToLower().StartsWith("https://", StringComparison.Ordinal);
        }

        /// <summary>
        /// Gets the port the url is on.
        /// </summary>
        public static int GetPortFromUrl(string url)
        {
            Uri correctUrl = new Uri(ReplaceDomainInUrl(url, "localhost"));
            return correctUrl.Port;
        }

        /// <summary>
        /// Returns "0.0.0.0" if the url is null or has a wildcard on it.
        /// Otherwise returns 127.0.0.1
        /// </summary>
        public static IPAddress GetIPAddress(string url)
        {
            if (url == null)
            {
                return IPAddress.Any;
            }

            // The markers are searched anywhere in the URL, not only in the host. Any other URL,
            // including one with a named host, gets the loopback address.
            if (url.Contains("+") || url.Contains("*") || url.Contains("0.0.0.0"))
            {
                //Only 0.0.0.0 can be used rather than localhost if its wilcarded.
                return IPAddress.Any;
            }

            return IPAddress.Loopback;
        }

        /// <summary>
        /// Get default SSL Certificate that DravaZo uses.  Throws if it is not installed in the Local Machine Personal store.
        /// </summary>
        public static X509Certificate2 GetDefaultSslCertificate()
        {
            using X509Store store = new X509Store("My", StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // The lookup uses the stored default thumbprint, so it fails if no default has been
            // generated or set.
            X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindByThumbprint, SharedSettings.DefaultSSLCertificateThumbprint, false);
            if (certs.Count == 0)
            {
                throw new Exception("The certificate with thumbprint '" + SharedSettings.DefaultSSLCertificateThumbprint + "' was not found.  Certificate must be installed in the Computers Certificate Store under Local Machine -> Personal");
            }
            return certs[0];
        }

        public static string GetEveryoneUserName()
        {
            if (OperatingSystem.IsWindows())
            {
                // The world SID (S-1-1-0) is translated so the account name matches the Windows
                // display language. Other platforms get the English name.
                return GetEveryoneUserNameWindows();
            }
            return "Everyone";
        }

        [SupportedOSPlatform("windows")]
        private static string GetEveryoneUserNameWindows()
        {
            SecurityIdentifier securityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            NTAccount nTAccount = (NTAccount)securityIdentifier.Translate(typeof(NTAccount));
            return nTAccount.Value;
        }

        /// <summary>
        /// Will add a URL to the URLACL registrations for non-administrators
        /// </summary>
        public static void AddUrlRegistrationForNonAdministators(string address)
        {
            // The reservation is granted to the Everyone group.
            AddUrlRegistrationForNonAdministators(address, GetEveryoneUserName());
        }

        /// <summary>
        /// Will add a URL to the URLACL registrations for non-administrators
        /// </summary>
        /// <param name="userName">The local machine user.  Use Environment.MachineName + @"\administrator" or "everyone"</param>
        public static void AddUrlRegistrationForNonAdministators(string address, string userName)
        {
            // Conflicting reservations are removed first. A localhost URL is then not registered
            // at all; only the conflict cleanup runs for it.
            RemoveAllConflictingRegistrations(address);

            if (!IsLocalHostUrl(address))
            {
                string netShExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
                string dynamicArguments = $"http add urlacl url={address} user={userName}";
                int exitCode = 0;
                string errorText = Helpers.ExecuteProcessAndGetTextString(netShExe, dynamicArguments, out exitCode);
                // Spaces are removed from the output before matching. Output saying an SSL
                // certificate was deleted is accepted even with a non-zero exit code.
                string comparer = errorText.Replace(" ", "");
                if (!comparer.Contains("SSLCertificatesuccessfullydeleted") && exitCode != 0)
                {
                    //Cannot add address because already registered.  Error 183
                    if (comparer.Contains("Cannotcreateafilewhenthatfilealreadyexists"))
                    {
                        throw new Exception("Cannot Register this address as there is already something else here. Try a different port." + "\r\n\r\nDiagnose by running:\r\nNetsh http show urlacl\r\nin a command window to see the currently registered addresses.\r\n\r\nNote that HTTP and HTTPS cannot exist for the same port.");
                    }
                    else
                    {
                        throw new Exception("An unknown repsonse was received when attempting to add the address" + "\r\n\r\nYou can try running the command yourself in an elevated console window using:\r\n" + netShExe + " " + dynamicArguments + "\r\n\r\nThe response was:\r\n" + errorText + "\r\n\r\nPress ctrl+c to copy this message");
                    }
                }
            }
        }

        public static void RemoveAllConflictingRegistrations(string url)
        {
            //If it is local host, remove any wildcard or machine name registrations on the same address
            if (IsLocalHostUrl(url))
            {
                RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, "*"));
                RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, "+"));
                RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, Environment.MachineName));
            }
            else
            {
                //Remove any registration of the same address under the other scheme.
                DeleteUrlRegistrationNonAdministratorsIfSslChanged(url);

                //Remove the alternative binding.
                if (url.Contains("://*"))
                {
                    RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, Environment.MachineName));
                    RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, "+"));
                }
                else if (url.Contains("://+"))
                {
                    RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, "*"));
                    RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, Environment.MachineName));
                }
                else
                {
                    RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, "*"));
                    RemoveAllBindingsToThisURL(ReplaceDomainInUrl(url, "+"));
                }
            }
        }

        private static void RemoveAllBindingsToThisURL(string url)
        {
            // Both schemes are checked, because the same host, port and path may be reserved as
            // http or https.
            if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttp(url)))
            {
                DeleteUrlRegistrationForNonAdministrators(GetUrlAsHttp(url));
            }

            if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttps(url)))
            {
                DeleteUrlRegistrationForNonAdministrators(GetUrlAsHttps(url));
            }
        }

        public static void DeleteUrlRegistrationForNonAdministrators(string url)
        {
            string netShExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            string dynamicArguments = $"http Delete urlacl url=" + url;

            // The netsh result is ignored, so a failed delete is not reported.
            Helpers.ExecuteProcessAndGetTextString(netShExe, dynamicArguments);
        }

        public static void DeleteUrlRegistrationNonAdministratorsIfSslChanged(string url)
        {
            if (url.StartsWith("https", StringComparison.Ordinal))
            {
                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttp(url)))
                {
                    DeleteUrlRegistrationForNonAdministrators("http" + url.Substring("https".Length));
                }
            }
            else
            {
                if (IsUrlRegisteredForNonAdministrators(GetUrlAsHttps(url)))
                {
                    DeleteUrlRegistrationForNonAdministrators(url.Replace("http:", "https:"));
                }
            }
        }

        public static bool IsUrlRegisteredForNonAdministrators(string url)
        {
            string netShExe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            string dynamicArguments = $"http show urlacl url=" + url;

            // The output has its spaces removed and is searched for the URL without regard to
            // case. A listed reservation appears after the "ReservedURL:" label, so a real match
            // is found past position 0.
            if (Helpers.ExecuteProcessAndGetTextString(netShExe, dynamicArguments).ToString().Replace(" ", "").IndexOf(url, StringComparison.InvariantCultureIgnoreCase) > 0)
            {
                return true;
            }
            return false;
        }

        public static bool IsLocalHostUrl(string url)
        {
            return url.ToLower().Contains("://localhost") || url.Contains("://127.0.0.1");
        }

        /// <summary>
        /// Will take an address, and replace the hostname with the new domain address.
        /// e.g. if exampledomain.com was provided with the address http://+/server/
        /// will be returned http://exampledomain.com/server/
        /// </summary>
        public static string ReplaceDomainInUrl(string url, string newDomain)
        {
            int posDomainStart = url.IndexOf("://", StringComparison.Ordinal);
            if (posDomainStart < 0)
            {
                throw new Exception("Invalid url, you must have a ://");
            }
            string remainingUrl = url.Substring(posDomainStart + 3);
            int posDomainColon = remainingUrl.IndexOf(":", StringComparison.Ordinal) == -1 ? remainingUrl.Length : remainingUrl.IndexOf(":", StringComparison.Ordinal);
            int posDomainForwardSlash = remainingUrl.IndexOf("/", StringComparison.Ordinal) == -1 ? remainingUrl.Length : remainingUrl.IndexOf("/", StringComparison.Ordinal);
            int posDomainEnds = Math.Min(Math.Min(remainingUrl.Length, posDomainColon), posDomainForwardSlash);
            return url.Substring(0, posDomainStart + 3) + newDomain + remainingUrl.Substring(posDomainEnds);
        }

        public static string GetUrlAsHttps(string url)
        {
            // This is a plain text replace that matches case exactly. A URL that is already https,
            // or uses an uppercase scheme, is left as it is.
            return url.Replace("http:", "https:");
        }

        public static string GetUrlAsHttp(string url)
        {
            // Like GetUrlAsHttps, this matches case exactly and changes every "https:" in the
            // string.
            return url.Replace("https:", "http:");
        }
    }
}
