/*
 * Where the certificate lifecycle keeps its state: one owner-only folder under the security
 * directory holding JSON files, written atomically. Private keys never reach those files in
 * clear: a key protector seals them, with DPAPI for the machine on Windows and AES-GCM under an
 * owner-only key file elsewhere. An owner lease (an exclusively opened lock file) keeps a second
 * process from running the lifecycle on the same folder. The server certificate stores give a
 * certificate with its private key by thumbprint: the Windows machine store, or the imported
 * organisation certificates (PKCS#12 uploads kept sealed here) on other systems.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DravaZo;
using DravaZo.Functions.Settings;
using IntegrationHost.Certificates.Lifecycle;

namespace IntegrationHost.Certificates.Lifecycle.Storage;

/// <summary>The folder of certificate state files.</summary>
internal interface ICertificateStateFiles
{
    /// <summary>
    /// The folder that holds the state files. ProtectedCertificateStateFiles places it under the
    /// security directory.
    /// </summary>
    string DirectoryPath { get; }

    /// <summary>The host's workflow receivers, for the bindings that depend on them.</summary>
    IEnumerable<IReceiverSetting> GetReceiverSettings();

    /// <summary>The file's content, or null when it does not exist.</summary>
    byte[]? Read(string name);

    /// <summary>
    /// Replaces the whole file. Names must be bare file names inside DirectoryPath.
    /// </summary>
    void Write(string name, byte[] content);
}

internal static class CertificateStateFileExtensions
{
    /// <summary>
    /// ReadJson and WriteJson share these settings, so files written here read back the same way.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Returns null only when the file is absent. Content that deserialises to null, such as the
    /// JSON literal null, throws InvalidDataException, and malformed JSON throws from the
    /// serializer.
    /// </summary>
    internal static T? ReadJson<T>(this ICertificateStateFiles files, string name) where T : class
        => files.Read(name) is { } content ? JsonSerializer.Deserialize<T>(content, Json) ?? throw new InvalidDataException(name + " is empty.") : null;

    internal static void WriteJson<T>(this ICertificateStateFiles files, string name, T value)
        => files.Write(name, JsonSerializer.SerializeToUtf8Bytes(value, Json));
}

/// <summary>State files in an owner-only folder, written through a temporary file and a rename.</summary>
internal sealed class ProtectedCertificateStateFiles : ICertificateStateFiles
{
    /// <summary>
    /// When this is null, GetReceiverSettings falls back to the system settings.
    /// </summary>
    private readonly Func<IEnumerable<IReceiverSetting>>? receiverSettings;

    /// <param name="securityDirectory">The host's security directory; the state lives in its Certificates folder.</param>
    /// <param name="receiverSettings">The receivers to consider, or null for the host's loaded workflows.</param>
    internal ProtectedCertificateStateFiles(string securityDirectory, Func<IEnumerable<IReceiverSetting>>? receiverSettings)
    {
        // A fixed subfolder of the security directory. It is not created until the first write or
        // lease.
        DirectoryPath = Path.Combine(securityDirectory, "Certificates");
        this.receiverSettings = receiverSettings;
    }

    public string DirectoryPath { get; }

    /// <summary>
    /// Falls back from the injected delegate to the loaded system settings and then to an empty
    /// sequence, so the result is never null.
    /// </summary>
    public IEnumerable<IReceiverSetting> GetReceiverSettings()
        => receiverSettings?.Invoke() ?? SystemSettings.Instance?.FunctionSettings?.ReceiverSettings?.ToList() ?? [];

    public byte[]? Read(string name)
    {
        string path = PathOf(name);
        // Signals absence with null, which ReadJson and the key protector depend on.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Write(string name, byte[] content)
    {
        // PathOf runs before anything is created, so a bad name throws without touching the disk.
        string path = PathOf(name);
        EnsureDirectory();
        // The random suffix keeps concurrent writers of the same name apart. CreateNew fails
        // rather than reuse an existing temporary file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // On Unix the file is created with owner read and write only, so content is never
            // readable by others, even briefly. The Windows branch sets no permissions of its own.
            using (var stream = OperatingSystem.IsWindows()
                ? new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)
                : new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            {
                stream.Write(content);
                // Flushing to disk before the rename means a crash leaves either the old file or
                // the complete new one under the real name, never a truncated one.
                stream.Flush(true);
            }
            // The rename overwrites any existing file in a single step.
            File.Move(temporary, path, true);
        }
        finally
        {
            // Cleans up after a failed write or move. After a successful move the temporary name
            // no longer exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Holds the folder for this process; waits up to <paramref name="wait"/> for another owner to let go.</summary>
    internal IDisposable AcquireOwnerLease(TimeSpan wait)
    {
        // Opening with FileShare.None is the lock itself. The returned stream is the lease, and
        // disposing it closes the lock file and, through DeleteOnClose, deletes it.
        EnsureDirectory();
        // With a zero wait the deadline has already passed at the first failure, so only one
        // attempt is made.
        DateTime deadline = DateTime.UtcNow + wait;
        while (true)
        {
            try
            {
                return new FileStream(PathOf("owner.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                // Retries every 250 ms while the deadline lies ahead, so a 2-second wait gives
                // about eight attempts.
                Thread.Sleep(250);
            }
            catch (IOException exception)
            {
                // Past the deadline, the last IOException is wrapped in a message that names the
                // folder.
                throw new IOException("Another Integration Host process is managing the certificate state in " + DirectoryPath + ".", exception);
            }
        }
    }

    private string PathOf(string name)
    {
        // Path.GetFileName drops directory parts, so names like "../x" or "sub/x" differ from its
        // result and are rejected. Only bare names inside the folder get through.
        if (name.Length == 0 || name != Path.GetFileName(name)) throw new ArgumentException("Invalid state file name.", nameof(name));
        return Path.Combine(DirectoryPath, name);
    }

    private void EnsureDirectory()
    {
        // Permissions are set only when the folder is created; an existing folder is used as it
        // is.
        if (Directory.Exists(DirectoryPath)) return;
        // On Unix the mode is 0700: owner read, write and search.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(DirectoryPath);
        else Directory.CreateDirectory(DirectoryPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }
}

/// <summary>Seals private keys and other secrets of the certificate state.</summary>
internal interface ICertificateKeyProtector
{
    /// <summary>How keys are protected, for administrators.</summary>
    string Description { get; }

    /// <summary>
    /// Returns an opaque blob that Unprotect opens only on a protector for the same context.
    /// </summary>
    byte[] Protect(byte[] secret);

    byte[] Unprotect(byte[] sealedSecret);
}

internal static class CertificateKeyProtection
{
    /// <summary>The protector for one context (an installation id or a fixed store name) on this platform.</summary>
    internal static ICertificateKeyProtector ForCurrentPlatform(ICertificateStateFiles files, string context)
        => OperatingSystem.IsWindows() ? new MachineDataProtector(context) : new KeyFileProtector(files, context);

    [SupportedOSPlatform("windows")]
    private sealed class MachineDataProtector(string context) : ICertificateKeyProtector
    {
        /// <summary>
        /// The context goes into the DPAPI entropy, so a blob sealed for one context fails to
        /// unprotect under another on the same machine.
        /// </summary>
        private readonly byte[] entropy = System.Text.Encoding.UTF8.GetBytes("IntegrationHost.Certificates:" + context);

        public string Description => "Windows DPAPI (local machine)";

        /// <summary>
        /// Uses LocalMachine scope, so the blob is tied to this machine rather than to the current
        /// user.
        /// </summary>
        public byte[] Protect(byte[] secret) => ProtectedData.Protect(secret, entropy, DataProtectionScope.LocalMachine);

        public byte[] Unprotect(byte[] sealedSecret) => ProtectedData.Unprotect(sealedSecret, entropy, DataProtectionScope.LocalMachine);
    }

    /// <summary>AES-256-GCM under a random key kept in an owner-only file of the state folder: nonce, tag, then cipher text.</summary>
    private sealed class KeyFileProtector(ICertificateStateFiles files, string context) : ICertificateKeyProtector
    {
        /// <summary>
        /// Serialises key-file creation within this instance, so two first Protect calls cannot
        /// write different keys.
        /// </summary>
        private readonly object gate = new();

        public string Description => "AES-256-GCM with an owner-only key file";

        public byte[] Protect(byte[] secret)
        {
            // A 12-byte nonce plus a 16-byte tag make 28 bytes of overhead. A 100-byte secret
            // seals to 128 bytes: the nonce at 0–11, the tag at 12–27 and the cipher text from 28.
            byte[] sealedSecret = new byte[28 + secret.Length];
            // A fresh random nonce is drawn for every call; Encrypt fills the tag and cipher-text
            // regions.
            RandomNumberGenerator.Fill(sealedSecret.AsSpan(0, 12));
            using var aes = new AesGcm(Key(create: true), 16);
            // The context is authenticated as associated data, so a blob decrypts only under the
            // context it was sealed with.
            aes.Encrypt(sealedSecret.AsSpan(0, 12), secret, sealedSecret.AsSpan(28), sealedSecret.AsSpan(12, 16), Context);
            return sealedSecret;
        }

        public byte[] Unprotect(byte[] sealedSecret)
        {
            // Anything shorter cannot hold the nonce and the tag.
            if (sealedSecret.Length < 28) throw new CryptographicException("The protected key is truncated.");
            byte[] secret = new byte[sealedSecret.Length - 28];
            // Uses create: false, so a missing key file fails instead of minting a key that could
            // never open existing blobs.
            using var aes = new AesGcm(Key(create: false), 16);
            // Decrypt throws a CryptographicException when the tag does not match, whether from
            // damaged data, a different key or a different context.
            aes.Decrypt(sealedSecret.AsSpan(0, 12), sealedSecret.AsSpan(28), sealedSecret.AsSpan(12, 16), secret, Context);
            return secret;
        }

        /// <summary>
        /// Recomputed on every use from the constructor's context string.
        /// </summary>
        private byte[] Context => System.Text.Encoding.UTF8.GetBytes(context);

        private byte[] Key(bool create)
        {
            // Each context has one key file, named by the first 16 hex characters of the SHA-256
            // of the context.
            string name = "key-" + Convert.ToHexStringLower(SHA256.HashData(Context))[..16] + ".bin";
            lock (gate)
            {
                // Only a file of exactly 32 bytes counts as the AES-256 key; any other length is
                // handled as missing.
                if (files.Read(name) is { Length: 32 } key) return key;
                if (!create) throw new CryptographicException("The key protecting the certificate state is missing or damaged.");
                key = RandomNumberGenerator.GetBytes(32);
                // The key goes through the atomic, owner-only Write before it is first used.
                files.Write(name, key);
                return key;
            }
        }
    }
}

/// <summary>Certificates with their private keys, found by SHA-1 thumbprint.</summary>
internal interface IServerCertificateStore
{
    /// <summary>
    /// Returns null when no certificate with a private key matches. The caller owns the returned
    /// certificate.
    /// </summary>
    X509Certificate2? FindWithPrivateKey(string thumbprint);
}

/// <summary>The Local Computer &gt; Personal store.</summary>
internal sealed class WindowsMachineCertificateStore : IServerCertificateStore
{
    public X509Certificate2? FindWithPrivateKey(string thumbprint)
    {
        // Always returns null on systems other than Windows.
        if (!OperatingSystem.IsWindows()) return null;
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        // OpenExistingOnly keeps a missing store from being created.
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        // With validOnly false, expired or untrusted certificates are found too.
        X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
        X509Certificate2? match = found.FirstOrDefault(certificate => certificate.HasPrivateKey);
        // Every found certificate except the one returned is disposed.
        foreach (X509Certificate2 other in found) if (!ReferenceEquals(other, match)) other.Dispose();
        return match;
    }
}

/// <summary>One organisation certificate imported with its private key and issuing authorities.</summary>
internal sealed class ImportedCertificate
{
    /// <summary>
    /// Stored as upper-case hex, the form Entry compares against.
    /// </summary>
    public string Thumbprint { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Issuer { get; set; } = "";
    /// <summary>
    /// A copy of the certificate's expiry, so TryCheckUse can judge it without parsing the
    /// certificate.
    /// </summary>
    public DateTimeOffset NotAfterUtc { get; set; }
    /// <summary>
    /// Taken from the enhanced key usages. Both flags are true when the certificate has none.
    /// </summary>
    public bool ServerAuthentication { get; set; }
    public bool ClientAuthentication { get; set; }
    public List<string> Names { get; set; } = [];
    /// <summary>
    /// Base64 of the leaf's DER encoding.
    /// </summary>
    public string Certificate { get; set; } = "";
    /// <summary>
    /// Base64 DER of the supplied issuing authorities, leaf side first, without any self-signed
    /// root.
    /// </summary>
    public List<string> Chain { get; set; } = [];
    /// <summary>
    /// Base64 of the protector's sealed PKCS#8 private key; the clear key is never stored.
    /// </summary>
    public string ProtectedKey { get; set; } = "";
    public DateTimeOffset ImportedUtc { get; set; }
}

/// <summary>The imported organisation certificates, their keys sealed by the store's protector.</summary>
internal sealed class ImportedCertificateStore(ICertificateStateFiles files, ICertificateKeyProtector protector) : IServerCertificateStore
{
    private const string FileName = "imported.json";
    /// <summary>
    /// Serialises load-modify-write of imported.json within this store instance.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// Loads the file anew on every read.
    /// </summary>
    internal IReadOnlyList<ImportedCertificate> Certificates
    {
        get { lock (gate) return Load(); }
    }

    /// <summary>Imports the one certificate with a private key in a PKCS#12 file, with the authorities the file carries.</summary>
    internal ImportedCertificateSummary Import(byte[] pkcs12, string password)
    {
        X509Certificate2Collection contents;
        // Exportable is needed for ExportPkcs8PrivateKey below. EphemeralKeySet keeps the loaded
        // keys out of the platform's persistent key storage. A wrong password and a non-PKCS#12
        // file both give the same message.
        try { contents = X509CertificateLoader.LoadPkcs12Collection(pkcs12, password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet); }
        catch (CryptographicException) { throw new CertificateImportException("The file could not be opened: check the password, and that it is a .pfx or .p12 file."); }
        try
        {
            X509Certificate2[] keyed = [.. contents.Where(certificate => certificate.HasPrivateKey)];
            // With exactly one keyed certificate, that one is taken even if it is an authority.
            // With several, the single non-authority among them is taken. With none, the "no
            // certificate" message is thrown.
            X509Certificate2 leaf = keyed.Length == 1 ? keyed[0]
                : keyed.Where(certificate => !IsAuthority(certificate)).SingleOrDefault()
                  ?? throw new CertificateImportException(keyed.Length == 0 ? "The file holds no certificate with its private key." : "The file holds several certificates with private keys; export only the one to import.");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The comparison is in UTC, and a certificate expiring at this very moment is
            // rejected.
            if (leaf.NotAfter.ToUniversalTime() <= now.UtcDateTime) throw new CertificateImportException("The certificate has expired.");
            (bool server, bool client) = Usages(leaf);
            if (!server && !client) throw new CertificateImportException("The certificate is not for server or client authentication.");
            // Applies only to RSA. An ECDSA key has no RSA public key, so it passes this check.
            if (leaf.PublicKey.GetRSAPublicKey() is { KeySize: < 2048 }) throw new CertificateImportException("The certificate's RSA key is shorter than 2048 bits.");
            // RSA is tried first, then ECDSA; any other key type is refused.
            byte[] key = leaf.GetRSAPrivateKey()?.ExportPkcs8PrivateKey() ?? leaf.GetECDsaPrivateKey()?.ExportPkcs8PrivateKey()
                ?? throw new CertificateImportException("Only RSA and ECDSA keys can be imported.");
            var entry = new ImportedCertificate
            {
                Thumbprint = leaf.Thumbprint.ToUpperInvariant(),
                Subject = leaf.Subject,
                Issuer = leaf.Issuer,
                NotAfterUtc = new DateTimeOffset(leaf.NotAfter.ToUniversalTime()),
                ServerAuthentication = server,
                ClientAuthentication = client,
                Names = [.. CertificateNames.DnsAndIp(leaf)],
                Certificate = Convert.ToBase64String(leaf.RawData),
                Chain = [.. ChainOf(leaf, contents).Select(authority => Convert.ToBase64String(authority.RawData))],
                ProtectedKey = Convert.ToBase64String(protector.Protect(key)),
                ImportedUtc = now
            };
            // The clear key bytes are wiped once they are sealed.
            CryptographicOperations.ZeroMemory(key);
            lock (gate)
            {
                List<ImportedCertificate> all = Load();
                // Re-importing the same thumbprint replaces the earlier entry.
                all.RemoveAll(existing => existing.Thumbprint == entry.Thumbprint);
                all.Add(entry);
                // Written inside the lock so concurrent imports and removals do not lose each
                // other's changes.
                files.WriteJson(FileName, all);
            }
            return new ImportedCertificateSummary(entry.Subject, entry.Thumbprint, entry.NotAfterUtc);
        }
        finally
        {
            // Disposes every loaded certificate, the leaf included, whether the import succeeded
            // or not. The stored entry keeps only encoded bytes.
            foreach (X509Certificate2 certificate in contents) certificate.Dispose();
        }
    }

    internal bool Remove(string thumbprint)
    {
        lock (gate)
        {
            List<ImportedCertificate> all = Load();
            // Compares case-insensitively on the exact string, without stripping non-hex
            // characters as Entry does. When nothing matches, nothing is written and the result is
            // false.
            if (all.RemoveAll(entry => string.Equals(entry.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase)) == 0) return false;
            files.WriteJson(FileName, all);
            return true;
        }
    }

    /// <summary>
    /// The caller owns the returned certificate.
    /// </summary>
    public X509Certificate2? FindWithPrivateKey(string thumbprint) => FindWithPrivateKey(thumbprint, out _);

    private X509Certificate2? FindWithPrivateKey(string thumbprint, out ImportedCertificate? entry)
    {
        entry = Entry(thumbprint);
        if (entry is null) return null;
        using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(entry.Certificate));
        // Throws when the protector cannot open the blob, so a lost or damaged key file surfaces
        // here.
        byte[] key = protector.Unprotect(Convert.FromBase64String(entry.ProtectedKey));
        // The clear key is wiped whether joining succeeds or throws.
        try { return CertificateNames.WithKey(certificate, key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// True when the certificate must not be used for <paramref name="usage"/>; <paramref name="problem"/> says why.
    /// </summary>
    internal bool TryCheckUse(string thumbprint, ManagedCertificateUsage usage, out string? problem,
        Func<X509Certificate2, bool> isRecordedRevoked, IReadOnlyCollection<string> distrustedAuthorities)
    {
        // Returns true when a problem is found, the reverse of the usual Try pattern. Checks stop
        // at the first problem, in this order: missing, expired, wrong usage, revoked, distrusted
        // authority. Usage values other than ServerOnly and ClientOnly skip the usage checks.
        problem = null;
        ImportedCertificate? entry = Entry(thumbprint);
        if (entry is null) problem = "no imported certificate has the thumbprint " + thumbprint + ".";
        else if (entry.NotAfterUtc <= DateTimeOffset.UtcNow) problem = $"the imported certificate {entry.Subject} expired on {entry.NotAfterUtc:yyyy-MM-dd}.";
        else if (usage == ManagedCertificateUsage.ServerOnly && !entry.ServerAuthentication) problem = $"the imported certificate {entry.Subject} is not for server authentication.";
        else if (usage == ManagedCertificateUsage.ClientOnly && !entry.ClientAuthentication) problem = $"the imported certificate {entry.Subject} is not for client authentication.";
        else
        {
            using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(entry.Certificate));
            // isRecordedRevoked is called only after the cheaper checks pass. Each stored
            // authority is then hashed to lower-case hex SHA-256 of its DER and looked up in
            // distrustedAuthorities.
            if (isRecordedRevoked(certificate)) problem = $"the imported certificate {entry.Subject} was revoked.";
            else if (entry.Chain.Select(der => Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(der)))).Any(distrustedAuthorities.Contains))
                problem = $"the imported certificate {entry.Subject} chains to an authority this installation no longer trusts.";
        }
        return problem != null;
    }

    /// <summary>The certificate with the authorities it is sent with, when it is an imported one.</summary>
    internal System.Net.Security.SslStreamCertificateContext? PresentationFor(X509Certificate2 certificate)
    {
        // Returns null for a null certificate or a thumbprint with no imported entry.
        if (certificate is null || Entry(certificate.Thumbprint) is not { } entry) return null;
        var chain = new X509Certificate2Collection();
        foreach (string der in entry.Chain) chain.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der)));
        // With offline: true, the context is built from the stored authorities without fetching
        // missing ones.
        return System.Net.Security.SslStreamCertificateContext.Create(certificate, chain, offline: true);
    }

    /// <summary>The issuing authorities stored with an imported certificate (the caller disposes them).</summary>
    internal X509Certificate2[] ChainFor(string thumbprint)
        => Entry(thumbprint) is { } entry ? [.. entry.Chain.Select(der => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der)))] : [];

    /// <summary>The intermediate authorities of the usable client certificates (the caller disposes them).</summary>
    internal X509Certificate2[] ClientChainIntermediates(Func<X509Certificate2, bool> isRecordedRevoked, IReadOnlyCollection<string> distrustedAuthorities)
    {
        // Keyed by thumbprint, so an intermediate shared by several client certificates is kept
        // only once.
        var intermediates = new Dictionary<string, X509Certificate2>(StringComparer.Ordinal);
        foreach (ImportedCertificate entry in Certificates.Where(entry => entry.ClientAuthentication))
        {
            // A true result means unusable, so such certificates contribute no authorities.
            if (TryCheckUse(entry.Thumbprint, ManagedCertificateUsage.ClientOnly, out _, isRecordedRevoked, distrustedAuthorities)) continue;
            // Authorities rejected by IsPublicIntermediate, and duplicates already kept, are
            // disposed at once. Only the kept ones pass to the caller.
            foreach (X509Certificate2 authority in ChainFor(entry.Thumbprint))
                if (!Outbound.ImportedIntermediateCache.IsPublicIntermediate(authority) || !intermediates.TryAdd(authority.Thumbprint, authority)) authority.Dispose();
        }
        return [.. intermediates.Values];
    }

    private ImportedCertificate? Entry(string thumbprint)
    {
        // Normalises the lookup by dropping non-hex characters and upper-casing, so "ab:cd ef"
        // finds "ABCDEF". A null thumbprint finds nothing.
        string exact = new string((thumbprint ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        // Loads the file on every lookup.
        lock (gate) return Load().FirstOrDefault(entry => entry.Thumbprint == exact);
    }

    /// <summary>
    /// A missing file counts as an empty list.
    /// </summary>
    private List<ImportedCertificate> Load() => files.ReadJson<List<ImportedCertificate>>(FileName) ?? [];

    /// <summary>
    /// A certificate without a basic constraints extension does not count as an authority.
    /// </summary>
    private static bool IsAuthority(X509Certificate2 certificate)
        => certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(constraints => constraints.CertificateAuthority);

    private static (bool Server, bool Client) Usages(X509Certificate2 certificate)
    {
        // Only the first enhanced key usage extension is read.
        var usages = certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault()?.EnhancedKeyUsages;
        // No extension means no usage restriction, so both uses are allowed.
        if (usages is null) return (true, true);
        var values = usages.Cast<Oid>().Select(oid => oid.Value).ToHashSet();
        return (values.Contains(CertificateNames.ServerAuthentication), values.Contains(CertificateNames.ClientAuthentication));
    }

    /// <summary>The authorities from the file that issue the certificate, leaf side first, without the self-signed root.</summary>
    private static List<X509Certificate2> ChainOf(X509Certificate2 leaf, X509Certificate2Collection contents)
    {
        using var chain = new X509Chain();
        // Revocation is not checked and nothing is downloaded. Only the file's contents and the
        // platform's certificate stores can supply issuers.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        // AllFlags lets the chain be built as far as possible even when it is invalid, because
        // only its elements are used; the Build result is ignored.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        chain.ChainPolicy.ExtraStore.AddRange(contents);
        chain.ChainPolicy.DisableCertificateDownloads = true;
        chain.Build(leaf);
        // Skip(1) drops the leaf. Self-signed elements (subject equal to issuer) and authorities
        // not supplied in the file are left out. For a file with leaf, intermediate and root, only
        // the intermediate remains.
        return [.. chain.ChainElements.Skip(1).Select(element => element.Certificate)
            .Where(authority => authority.SubjectName.RawData.AsSpan().SequenceEqual(authority.IssuerName.RawData) == false
                                && contents.Any(supplied => supplied.Thumbprint == authority.Thumbprint))];
    }
}

/// <summary>Small certificate helpers shared by the lifecycle.</summary>
internal static class CertificateNames
{
    /// <summary>
    /// The well-known object identifiers for the server authentication and client authentication
    /// key purposes.
    /// </summary>
    internal const string ServerAuthentication = "1.3.6.1.5.5.7.3.1";
    internal const string ClientAuthentication = "1.3.6.1.5.5.7.3.2";

    /// <summary>
    /// Reads every subject alternative name extension, yielding its DNS names and then its IP
    /// addresses. Other name types are ignored.
    /// </summary>
    internal static IEnumerable<string> DnsAndIp(X509Certificate2 certificate)
    {
        foreach (X509SubjectAlternativeNameExtension names in certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>())
        {
            foreach (string name in names.EnumerateDnsNames()) yield return name;
            foreach (System.Net.IPAddress address in names.EnumerateIPAddresses()) yield return address.ToString();
        }
    }

    /// <summary>
    /// Lower-case hex, the same form TryCheckUse uses to compare distrusted authorities.
    /// </summary>
    internal static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>The certificate joined with its PKCS#8 key, reloaded so every platform's TLS stack can use the key.</summary>
    internal static X509Certificate2 WithKey(X509Certificate2 certificate, byte[] pkcs8)
    {
        X509Certificate2 joined;
        // The elliptic-curve public key identifier. Every other key type goes to the RSA branch.
        if (certificate.PublicKey.Oid.Value == "1.2.840.10045.2.1")
        {
            using ECDsa key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            // CopyWithPrivateKey returns a new certificate; the imported key object is disposed
            // when its scope ends.
            joined = certificate.CopyWithPrivateKey(key);
        }
        else
        {
            using RSA key = RSA.Create();
            key.ImportPkcs8PrivateKey(pkcs8, out _);
            joined = certificate.CopyWithPrivateKey(key);
        }
        // The round trip through an unprotected PKCS#12 export reloads certificate and key
        // together. On Windows the key goes into the machine key set. The intermediate joined copy
        // is disposed either way.
        using (joined)
            return X509CertificateLoader.LoadPkcs12(joined.Export(X509ContentType.Pkcs12), null,
                OperatingSystem.IsWindows() ? X509KeyStorageFlags.MachineKeySet : X509KeyStorageFlags.DefaultKeySet);
    }
}
