/*
 * Small helpers of the admin security service: reading one cookie out of a Cookie header, telling
 * changing requests and relayable paths apart, sealing secrets (the OIDC client secret, a stored
 * connection string) with a key kept in the security directory, and the storage of a host that
 * runs on Azure App Service, where several instances share the security files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.Authorization;

namespace IntegrationHost.Server
{
    internal static class AdminCookieHelper
    {
        /// <summary>The value of the first cookie with exactly this name, or null.</summary>
        internal static string GetCookieValue(string cookieHeader, string name)
        {
            foreach (string part in (cookieHeader ?? string.Empty).Split(';'))
            {
                int split = part.IndexOf('=');
                if (split > 0 && string.Equals(part.Substring(0, split).Trim(), name, StringComparison.Ordinal))
                    return part.Substring(split + 1).Trim().Trim('"');
            }
            return null;
        }
    }

    internal static class AdminRelayRules
    {
        /// <summary>Every method other than GET, HEAD, OPTIONS and TRACE changes something.</summary>
        internal static bool IsMutation(string method)
            => !(HttpMethods.IsGet(method) || HttpMethods.IsHead(method) || HttpMethods.IsOptions(method) || HttpMethods.IsTrace(method));

        /// <summary>
        /// A relayed request is one of GET, POST, PUT and DELETE to a relative route of this API: no
        /// scheme, host, query, fragment, backslash, empty or dot segment.
        /// </summary>
        internal static bool IsAllowedRequest(string method, string path)
            => (HttpMethods.IsGet(method) || HttpMethods.IsPost(method) || HttpMethods.IsPut(method) || HttpMethods.IsDelete(method))
                && !string.IsNullOrEmpty(path) && path.IndexOfAny(new[] { '?', '#', '\\', ':', '%' }) < 0
                && path.Split('/').All(segment => segment.Length > 0 && segment != "." && segment != "..");
    }

    /// <summary>AES-GCM with a 256-bit key created on first use in keyPath; sealed text is base64 of nonce, tag and cipher text.</summary>
    internal static class AdminSecretProtector
    {
        internal static string Protect(string value, string keyPath)
        {
            byte[] plain = Encoding.UTF8.GetBytes(value ?? string.Empty), nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], cipher = new byte[plain.Length];
            using (var aes = new AesGcm(Key(keyPath, true), 16))
                aes.Encrypt(nonce, plain, cipher, tag);
            return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
        }

        internal static string Unprotect(string protectedValue, string keyPath)
        {
            byte[] data = Convert.FromBase64String(protectedValue);
            if (data.Length < 28)
                throw new InvalidDataException("A protected security value is damaged.");
            byte[] plain = new byte[data.Length - 28];
            using (var aes = new AesGcm(Key(keyPath, false), 16))
                aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            return Encoding.UTF8.GetString(plain);
        }

        static byte[] Key(string keyPath, bool create)
        {
            if (!File.Exists(keyPath))
            {
                if (!create)
                    throw new InvalidDataException("The key of the protected security values is missing.");
                AtomicSecurityFile.WriteAllText(keyPath, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            }
            byte[] key = Convert.FromBase64String(AtomicSecurityFile.ReadRequiredText(keyPath).Trim());
            return key.Length == 32 ? key : throw new InvalidDataException("The key of the protected security values is invalid.");
        }
    }

    /// <summary>The App Service site this host runs as, when it does.</summary>
    public sealed record AppServiceHosting(string ServerId);

    /// <summary>
    /// Present when the host runs on Azure App Service (WEBSITE_SITE_NAME is set). The security
    /// files then live in the site's shared storage (%HOME%/data), a lock file serialises the
    /// instances, and permissions may only be kept in SQL Server following the system database.
    /// </summary>
    public sealed class AzureAppServiceSecurityStorage
    {
        AzureAppServiceSecurityStorage(AppServiceHosting hosting, string directoryPath)
        {
            Hosting = hosting;
            DirectoryPath = directoryPath;
        }

        public AppServiceHosting Hosting { get; }
        public string DirectoryPath { get; }

        internal static AzureAppServiceSecurityStorage FromEnvironment()
        {
            string site = Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"), home = Environment.GetEnvironmentVariable("HOME");
            if (string.IsNullOrWhiteSpace(site) || string.IsNullOrWhiteSpace(home))
                return null;
            return new AzureAppServiceSecurityStorage(new AppServiceHosting("appservice-" + site.Trim().ToLowerInvariant()), Path.Combine(home, "data", "Landario", "AdminSecurity"));
        }

        /// <summary>Waits up to 30 seconds for the exclusive lock file beside path.</summary>
        public IDisposable Lock(string path)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            AdminSecurityStorageDirectory.EnsureSecureForCreation(directory);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    return new FileStream(Path.Combine(directory, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
                }
                catch (IOException) when (DateTime.UtcNow < deadline)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        public static void RequireSqlServerBinding(PermissionStoreProvider provider, bool followsSystemDatabase, string systemDatabaseConnectionDigest)
        {
            if (provider != PermissionStoreProvider.SqlServer || !followsSystemDatabase || string.IsNullOrEmpty(systemDatabaseConnectionDigest))
                throw new InvalidOperationException("On App Service, permissions are kept only in the SQL Server system database. Select the system database in Server Settings.");
        }

        public static void RequireLoadedSystemDatabaseBinding(bool connectionPresent, bool connectionResolved, string configuredDigest, string currentDigest)
        {
            if (!connectionPresent || !connectionResolved || !string.Equals(configuredDigest, currentDigest, StringComparison.Ordinal))
                throw new InvalidOperationException("The system database connection no longer matches its reviewed permissions store. No alternate permissions have been adopted.");
        }
    }
}
