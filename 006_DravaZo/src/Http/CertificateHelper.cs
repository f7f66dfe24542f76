using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace DravaZo.Http
{
    /// <summary>
    /// Certificates for the HTTPS and MLLP/TLS listeners: finds and adds them in the Local Machine personal store
    /// (the store the listeners bind from; .NET offers it on Windows only), and makes self-signed server and
    /// client certificates.
    /// </summary>
    public static class CertificateHelper
    {
        private const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";
        private const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";

        public static bool DoesCertificateExist(string thumbprint)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
            }
        }

        public static void AddToCertificateStore(X509Certificate2 certificate)
        {
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
        }

        /// <summary>
        /// A self-signed server certificate for this machine (localhost, the machine name and the loopback addresses).
        /// </summary>
        public static X509Certificate2 GenerateSslCertificate()
        {
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddDnsName(Environment.MachineName);
            names.AddIpAddress(IPAddress.Loopback);
            names.AddIpAddress(IPAddress.IPv6Loopback);
            return Generate("CN=" + Environment.MachineName + ", O=DravaZo", ServerAuthentication, names.Build(), 10, true);
        }

        /// <summary>
        /// A self-signed client-authentication certificate with the given name.
        /// </summary>
        public static X509Certificate2 GenerateClientCertificate(string certificateName)
        {
            X500DistinguishedNameBuilder subject = new X500DistinguishedNameBuilder();
            subject.AddCommonName(certificateName);
            return Generate(subject.Build().Name, ClientAuthentication, null, 5, false);
        }

        private static X509Certificate2 Generate(string subject, string usage, X509Extension alternativeNames, int years, bool machineKey)
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(usage) }, false));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                if (alternativeNames != null)
                {
                    request.CertificateExtensions.Add(alternativeNames);
                }

                DateTimeOffset now = DateTimeOffset.UtcNow;
                using (X509Certificate2 created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(years)))
                {
                    // Load it again with a persisted private key, so the key stays with the certificate in a store.
                    X509KeyStorageFlags flags = X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable;
                    if (machineKey && OperatingSystem.IsWindows())
                    {
                        flags |= X509KeyStorageFlags.MachineKeySet;
                    }
                    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, flags);
                }
            }
        }
    }
}
