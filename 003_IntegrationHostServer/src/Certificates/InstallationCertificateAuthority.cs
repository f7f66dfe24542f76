/*
 * The installation's own certificate authority: a self-signed RSA root created on first start,
 * its key sealed by the key protector, its state (service identities, issued certificates,
 * revocations, where the revocation list is published, replaced authorities) in authority.json.
 * It issues the host's role certificates and the HTTP.sys leaves, signs the revocation list with
 * CertificateRevocationListBuilder and checks a served copy, exports a password-protected recovery
 * package (PKCS#12 of the root plus its state signed by the root) and restores or replaces itself.
 * A replaced authority leaves a final revocation list that lists everything it issued; it is served
 * until the last of those certificates expires, and its root stays distrusted.
 */
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using IntegrationHost.Certificates.Lifecycle.Storage;

namespace IntegrationHost.Certificates.Lifecycle.Authority;

/// <summary>
/// Keeps one installation's root authority and its saved state, issues and revokes leaf
/// certificates, and signs the revocation list. Every instance change goes through Update under one
/// lock: it writes a changed copy to the state file, then applies the same change in memory, so a
/// failed write leaves memory untouched. Issue records each certificate with the distribution
/// points it was given. PublishCrl lists the revoked records and stores which ones it covered, and
/// GetCrlStatus compares the two. The static OpenOrCreate, Restore and Replace work on the state
/// file directly. ManagedServerCertificate makes a key, has the authority issue for it, and stores
/// the result sealed.
/// </summary>
internal enum CrlPublicationMode
{
    /// <summary>This host serves the list over HTTP on its revocation port.</summary>
    SoupHosted,
    /// <summary>The organisation copies the list to a location of its own.</summary>
    SeparateServer
}

/// <summary>One certificate this authority issued.</summary>
internal sealed class IssuedCertificateRecord
{
    /// <summary>
    /// SHA-256 of the DER certificate from CertificateNames.Sha256. DistributionPointsFor, Revoke,
    /// IsRecordedRevoked and Restore's merge all match records on it with exact ordinal string
    /// equality.
    /// </summary>
    public string CertificateSha256 { get; set; } = "";
    /// <summary>
    /// Upper-case hex of the 16 random serial bytes chosen in Issue. SignCrl turns it back into
    /// bytes for the list entry.
    /// </summary>
    public string SerialNumber { get; set; } = "";
    public List<string> Identities { get; set; } = [];
    /// <summary>
    /// Absolute URIs written into the certificate at issue time. They stay recorded, so
    /// SoupHostedCrlPorts and Replace keep serving ports that older certificates still name after
    /// the configured port changes.
    /// </summary>
    public List<string> DistributionPoints { get; set; } = [];
    public DateTimeOffset IssuedUtc { get; set; }
    /// <summary>
    /// Taken from the issued certificate, so it reflects the clamp to the root's NotAfter in Issue.
    /// </summary>
    public DateTimeOffset NotAfterUtc { get; set; }
    /// <summary>
    /// Null while the certificate stands. Revoke refuses a record that is already set, so a
    /// recorded time and reason are not overwritten there.
    /// </summary>
    public DateTimeOffset? RevokedUtc { get; set; }
    public X509RevocationReason? RevocationReason { get; set; }
}

/// <summary>
/// The number and validity window of the last list signed, as recorded in the state rather than
/// read from the list file.
/// </summary>
internal sealed record PublishedCrl(BigInteger Number, DateTimeOffset ThisUpdateUtc, DateTimeOffset NextUpdateUtc);

/// <summary>
/// MissingRevocations holds hashes of revoked certificates the last signed list leaves out. Problem
/// is null when a list exists and has not expired, even if revocations are missing.
/// </summary>
internal sealed record CrlPublicationStatus(PublishedCrl? Published, IReadOnlyList<string> MissingRevocations, string? Problem);

/// <summary>The final list of a replaced authority and where it is served.</summary>
internal sealed record RetiredCrlPublication(string InstallationId, string Path, byte[] Crl, IReadOnlyList<int> Ports, string? Problem);

internal sealed class InstallationCertificateAuthority
{
    /// <summary>
    /// Name of the state file in the ICertificateStateFiles store. It is written by Update,
    /// OpenOrCreate, Restore and Replace.
    /// </summary>
    private const string StateFile = "authority.json";
    /// <summary>
    /// OpenRecoveryPackage compares this tag exactly and refuses any package carrying another
    /// value.
    /// </summary>
    private const string PackageFormat = "IntegrationHostAuthorityRecovery/1";
    /// <summary>
    /// 20 × 365 = 7300 days, with no leap days counted. Issue clamps every leaf to end no later
    /// than the root.
    /// </summary>
    private static readonly TimeSpan RootLifetime = TimeSpan.FromDays(20 * 365);
    private readonly ICertificateStateFiles files;
    private readonly ICertificateKeyProtector protector;
    /// <summary>
    /// Guards reads of state and every Update. Monitor locks are reentrant, so Revoke and
    /// PublishCrl can call Update while already holding it.
    /// </summary>
    private readonly object gate = new();
    private AuthorityState state;

    private InstallationCertificateAuthority(ICertificateStateFiles files, ICertificateKeyProtector protector, AuthorityState state)
    {
        this.files = files;
        this.protector = protector;
        this.state = state;
        // Parsed once from the stored DER. It carries no private key; RootWithKey attaches one
        // only for the length of a signature.
        TrustAnchor = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(state.RootCertificate));
    }

    internal sealed class AuthorityState
    {
        public string InstallationId { get; set; } = "";
        public string RootCertificate { get; set; } = "";
        public string ProtectedKey { get; set; } = "";
        public List<string> ServiceIdentities { get; set; } = [];
        public CrlPublicationMode CrlPublication { get; set; }
        /// <summary>
        /// Revocation port used when a new root is created or the state file omits the value.
        /// </summary>
        public int CrlPort { get; set; } = 22080;
        public string? CrlHost { get; set; }
        public string? CrlUrl { get; set; }
        public List<IssuedCertificateRecord> Issued { get; set; } = [];
        /// <summary>
        /// Kept as a decimal string so BigInteger values survive JSON. "0" means no list has been
        /// signed yet, so the first PublishCrl signs number 1.
        /// </summary>
        public string CrlNumber { get; set; } = "0";
        public DateTimeOffset? CrlThisUpdateUtc { get; set; }
        public DateTimeOffset? CrlNextUpdateUtc { get; set; }
        /// <summary>
        /// Hashes of the revoked records included in the last signed list. Restore empties it, so
        /// every restored revocation counts as missing until a new list is signed.
        /// </summary>
        public List<string> CrlCovers { get; set; } = [];
        /// <summary>
        /// Accumulates across replacements: Replace copies the old list and appends the authority
        /// it retires.
        /// </summary>
        public List<RetiredAuthority> Retired { get; set; } = [];
    }

    internal sealed class RetiredAuthority
    {
        public string InstallationId { get; set; } = "";
        public string RootSha256 { get; set; } = "";
        public List<int> Ports { get; set; } = [];
        /// <summary>
        /// The latest NotAfter among certificates still unexpired at replacement, or the
        /// replacement time itself when there were none.
        /// </summary>
        public DateTimeOffset ServeUntilUtc { get; set; }
    }

    private sealed class RecoveryPackage
    {
        public string Format { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public DateTimeOffset CreatedUtc { get; set; }
        /// <summary>
        /// Base64 PKCS#12 of the root with its key, encrypted with the package password.
        /// </summary>
        public string Authority { get; set; } = "";
        /// <summary>
        /// Base64 of the state JSON with ProtectedKey emptied. Signature covers exactly these
        /// bytes, so they can be verified before they are parsed.
        /// </summary>
        public string State { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    /// <summary>The root certificate without its key.</summary>
    internal X509Certificate2 TrustAnchor { get; private set; }

    internal string InstallationId => state.InstallationId;

    internal string KeyProtection => protector.Description;

    internal IReadOnlyList<CertificateServiceIdentity> ServiceIdentities
    {
        // Built under the lock into a new list, so callers can enumerate it while Update changes
        // the stored names.
        get { lock (gate) return [.. state.ServiceIdentities.Select(CertificateServiceIdentity.Parse)]; }
    }

    internal IReadOnlyList<IssuedCertificateRecord> IssuedCertificates
    {
        // Shallow copy: the list is new, but its records are the same objects that Revoke later
        // changes in place.
        get { lock (gate) return [.. state.Issued]; }
    }

    /// <summary>SHA-256 of the roots of replaced authorities.</summary>
    internal IReadOnlyCollection<string> DistrustedAuthorities
    {
        get { lock (gate) return [.. state.Retired.Select(retired => retired.RootSha256)]; }
    }

    internal CrlPublicationMode CrlPublication => state.CrlPublication;

    /// <summary>The path this authority's list is served under.</summary>
    internal string CrlPath => "/crl/" + state.InstallationId + ".crl";

    internal (string Host, bool ChosenByAdministrator) SoupHostedCrlHost
    {
        get
        {
            lock (gate)
                return state.CrlHost is { } chosen ? (chosen, true)
                    : (state.ServiceIdentities.FirstOrDefault(name => !IsLoopbackCrlHost(name)) ?? state.ServiceIdentities.FirstOrDefault() ?? "localhost", false);
        }
    }

    /// <summary>The location new certificates name for the revocation list.</summary>
    internal Uri? CrlDistributionPoint
    {
        get
        {
            // In SeparateServer mode the configured URL is used as it stands. When none is
            // configured, new certificates name no distribution point.
            if (state.CrlPublication == CrlPublicationMode.SeparateServer) return state.CrlUrl is { } url ? new Uri(url) : null;
            string host = SoupHostedCrlHost.Host;
            return new Uri($"http://{(IPAddress.TryParse(host, out IPAddress? address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "[" + host + "]" : host)}:{state.CrlPort}{CrlPath}");
        }
    }

    /// <summary>
    /// Yields zero or one location. Issue adds the extension only when there is one.
    /// </summary>
    internal IEnumerable<Uri> CrlDistributionPoints => CrlDistributionPoint is { } point ? [point] : [];

    /// <summary>
    /// Only the literal name "localhost" and parseable loopback addresses count. No DNS lookup is
    /// made, so other names that resolve to loopback are not caught.
    /// </summary>
    internal static bool IsLoopbackCrlHost(string host)
        => string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || IPAddress.TryParse(host, out IPAddress? address) && IPAddress.IsLoopback(address);

    /// <summary>Opens the authority, creating it with the identities from <paramref name="newIdentities"/> on first use.</summary>
    internal static InstallationCertificateAuthority OpenOrCreate(ICertificateStateFiles files, Func<string, ICertificateKeyProtector> protectorFor,
        Func<IReadOnlyList<CertificateServiceIdentity>> newIdentities)
    {
        // An existing state picks its protector by its own installation id, the same id NewRoot
        // used to seal the key.
        if (files.ReadJson<AuthorityState>(StateFile) is { } existing)
        {
            var opened = new InstallationCertificateAuthority(files, protectorFor(existing.InstallationId), existing);
            // Unsealing the key here means a lost or damaged key fails the start instead of the first signature.
            using (opened.RootWithKey()) return opened;
        }
        var identities = newIdentities();
        // A new root must name at least one identity, so the host fallback in SoupHostedCrlHost is
        // not needed at creation.
        if (identities.Count == 0) throw new InvalidOperationException("No service identity is known for the new certificate authority.");
        AuthorityState created = NewRoot(protectorFor, [.. identities.Select(identity => identity.Name)]);
        // The state is written before any instance exists. If the write throws, the exception
        // propagates and no authority object is returned.
        files.WriteJson(StateFile, created);
        return new InstallationCertificateAuthority(files, protectorFor(created.InstallationId), created);
    }

    /// <summary>
    /// Tests only that Read returns content. Unlike ReadState, it does not parse the file.
    /// </summary>
    internal static bool Exists(ICertificateStateFiles files) => files.Read(StateFile) != null;

    /// <summary>The stored state without opening the key, or null when there is no authority.</summary>
    internal static AuthorityState? ReadState(ICertificateStateFiles files) => files.ReadJson<AuthorityState>(StateFile);

    private static AuthorityState NewRoot(Func<string, ICertificateKeyProtector> protectorFor, List<string> identities)
    {
        // 32 hex characters without hyphens. Its first eight appear in the root's subject and in
        // Restore's messages.
        string id = Guid.NewGuid().ToString("N");
        using RSA key = RSA.Create(3072);
        var request = new CertificateRequest($"CN=Integration Host installation authority {id[..8]}, O=DravaZo", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // A CA with path length 0: the root may sign end-entity certificates but no intermediate
        // authorities.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        // KeyCertSign and CrlSign let the one root key sign both leaves and revocation lists.
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Starting five minutes early keeps the root valid for machines whose clocks run slightly
        // behind.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using X509Certificate2 root = request.CreateSelfSigned(now.AddMinutes(-5), now + RootLifetime);
        return new AuthorityState
        {
            InstallationId = id,
            RootCertificate = Convert.ToBase64String(root.RawData),
            ProtectedKey = Convert.ToBase64String(protectorFor(id).Protect(key.ExportPkcs8PrivateKey())),
            ServiceIdentities = identities
        };
    }

    /// <summary>
    /// A separate copy, so callers can dispose it without disposing TrustAnchor.
    /// </summary>
    internal X509Certificate2 CreateAuthorityCertificate() => X509CertificateLoader.LoadCertificate(TrustAnchor.RawData);

    /// <summary>
    /// Each call unseals the key again. Callers must dispose the returned certificate, as every
    /// caller here does with using.
    /// </summary>
    private X509Certificate2 RootWithKey()
    {
        byte[] key = protector.Unprotect(Convert.FromBase64String(state.ProtectedKey));
        // The plain key bytes are zeroed in finally, whether WithKey returns or throws.
        try { return CertificateNames.WithKey(TrustAnchor, key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>
    /// Names differing only in case collapse to the first spelling. This affects only later
    /// certificates and the default CRL host; issued certificates keep their names.
    /// </summary>
    internal void ConfigureServiceIdentities(IReadOnlyList<CertificateServiceIdentity> identities)
        => Update(current => current.ServiceIdentities = [.. identities.Select(identity => identity.Name).Distinct(StringComparer.OrdinalIgnoreCase)]);

    internal void ConfigureSoupHostedCrl(int port, string? host)
    {
        // Validation happens before Update, so bad input changes neither the file nor memory.
        if (port is < 1 or > 65535) throw new ArgumentException("The revocation list port must be between 1 and 65535.");
        // A null host means SoupHostedCrlHost derives one from the identities.
        if (host != null && Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new ArgumentException($"'{host}' is not a DNS name or IP address.");
        // CrlUrl stays stored but is ignored in this mode. Existing certificates keep their old
        // points, and SoupHostedCrlPorts keeps serving those ports.
        Update(current => { current.CrlPublication = CrlPublicationMode.SoupHosted; current.CrlPort = port; current.CrlHost = host; });
    }

    internal void ConfigureCrlDistributionPoint(Uri location)
    {
        if (location.Scheme != Uri.UriSchemeHttp) throw new ArgumentException("The revocation list location must be an http:// address: clients fetch it without TLS, whose own check would need the list.");
        Update(current => { current.CrlPublication = CrlPublicationMode.SeparateServer; current.CrlUrl = location.AbsoluteUri; });
    }

    /// <summary>Issues a leaf certificate for the request's key, naming the given DNS names and addresses.</summary>
    internal X509Certificate2 Issue(CertificateRequest request, IReadOnlyList<string> names, ManagedCertificateUsage usage, DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        if (names.Count == 0) throw new ArgumentException("A certificate needs at least one name.");
        var alternativeNames = new SubjectAlternativeNameBuilder();
        // Each name that parses as an IP address becomes an IP entry and every other name a DNS
        // entry. Duplicates are not removed.
        foreach (string name in names)
            if (IPAddress.TryParse(name, out IPAddress? address)) alternativeNames.AddIpAddress(address);
            else alternativeNames.AddDnsName(name);
        // Captured once, so the extension and the stored record name the same locations.
        string[] distributionPoints = [.. CrlDistributionPoints.Select(uri => uri.AbsoluteUri)];
        // Extensions are added to the caller's request object, so each call needs a fresh request.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        var usages = new OidCollection();
        // ClientOnly gives client authentication only and ServerOnly gives server authentication
        // only. Any other value gives both.
        if (usage != ManagedCertificateUsage.ClientOnly) usages.Add(new Oid(CertificateNames.ServerAuthentication));
        if (usage != ManagedCertificateUsage.ServerOnly) usages.Add(new Oid(CertificateNames.ClientAuthentication));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usages, false));
        request.CertificateExtensions.Add(alternativeNames.Build());
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        // Copies the root's subject key identifier into the leaf, which links the leaf to its
        // issuer.
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(TrustAnchor, true, false));
        if (distributionPoints.Length > 0) request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(distributionPoints));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit of the first byte keeps the DER INTEGER positive.
        serial[0] &= 0x7F;
        // A leaf never outlives its root. For example, a 90-day request made 30 days before the
        // root expires ends at the root's NotAfter.
        if (notAfter > TrustAnchor.NotAfter) notAfter = TrustAnchor.NotAfter.ToUniversalTime();
        X509Certificate2 issued;
        // The root key is unsealed only for this one signature and disposed straight after.
        using (X509Certificate2 root = RootWithKey())
            issued = request.Create(root, notBefore, notAfter, serial);
        // Recorded after signing. If the state write throws, the exception propagates, the
        // certificate is not returned, and nothing is recorded.
        Update(current => current.Issued.Add(new IssuedCertificateRecord
        {
            CertificateSha256 = CertificateNames.Sha256(issued.RawData),
            SerialNumber = Convert.ToHexString(serial),
            Identities = [.. names],
            DistributionPoints = [.. distributionPoints],
            IssuedUtc = DateTimeOffset.UtcNow,
            NotAfterUtc = new DateTimeOffset(issued.NotAfter.ToUniversalTime())
        }));
        return issued;
    }

    /// <summary>The revocation list locations the certificate was issued with.</summary>
    internal IEnumerable<string> DistributionPointsFor(string certificateSha256)
    {
        // Returns a copy. An unknown hash gives an empty sequence rather than an error.
        lock (gate) return state.Issued.FirstOrDefault(record => record.CertificateSha256 == certificateSha256)?.DistributionPoints.ToArray() ?? [];
    }

    internal void Revoke(string certificateSha256, X509RevocationReason reason)
    {
        lock (gate)
        {
            // An unknown hash or a second revocation throws ArgumentException before anything is
            // written.
            IssuedCertificateRecord record = state.Issued.FirstOrDefault(item => item.CertificateSha256 == certificateSha256)
                ?? throw new ArgumentException("No certificate issued by this installation has that SHA-256.");
            if (record.RevokedUtc != null) throw new ArgumentException("That certificate is already revoked.");
            // Captured once, so the copy written to the file and the live record get the same
            // time.
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Lookup and update share one lock, so two callers cannot both pass the
            // already-revoked check. Clients see the revocation only after PublishCrl; until then
            // GetCrlStatus lists it as missing.
            Update(current => current.Issued.Where(item => item.CertificateSha256 == certificateSha256).ToList()
                .ForEach(item => { item.RevokedUtc = now; item.RevocationReason = reason; }));
        }
    }

    /// <summary>Whether the certificate is one this authority issued and has revoked.</summary>
    internal bool IsRecordedRevoked(X509Certificate2 certificate)
    {
        string hash = CertificateNames.Sha256(certificate.RawData);
        // Matches by DER hash among this authority's records only. Replace starts a new state with
        // no records, so certificates of replaced authorities are never found here.
        lock (gate) return state.Issued.Any(record => record.CertificateSha256 == hash && record.RevokedUtc != null);
    }

    /// <summary>Signs a new revocation list valid for <paramref name="validity"/>, listing every recorded revocation.</summary>
    internal void PublishCrl(TimeSpan validity)
    {
        lock (gate)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Every revoked record is listed, expired ones included, so the list only grows.
            IssuedCertificateRecord[] revoked = [.. state.Issued.Where(record => record.RevokedUtc != null)];
            // One above the stored number. For example, a stored "41" signs number 42.
            BigInteger number = BigInteger.Parse(state.CrlNumber) + 1;
            byte[] crl;
            using (X509Certificate2 root = RootWithKey())
                crl = SignCrl(root, revoked, number, now, now + validity);
            // The list file is written before the state. If the state write then fails, the stored
            // number is unchanged and the next publish signs the same number again.
            files.Write(CrlFile(state.InstallationId), crl);
            Update(current =>
            {
                current.CrlNumber = number.ToString();
                current.CrlThisUpdateUtc = now;
                current.CrlNextUpdateUtc = now + validity;
                // Records exactly which revocations this list carries, for GetCrlStatus to
                // compare.
                current.CrlCovers = [.. revoked.Select(record => record.CertificateSha256)];
            });
        }
    }

    private static byte[] SignCrl(X509Certificate2 root, IEnumerable<IssuedCertificateRecord> revoked, BigInteger number, DateTimeOffset thisUpdate, DateTimeOffset nextUpdate)
    {
        var builder = new CertificateRevocationListBuilder();
        foreach (IssuedCertificateRecord record in revoked)
            builder.AddEntry(Convert.FromHexString(record.SerialNumber), record.RevokedUtc ?? thisUpdate, record.RevocationReason);
        return builder.Build(root, number, nextUpdate, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, thisUpdate);
    }

    /// <summary>
    /// Returns the last published list exactly as stored, or null when none has been written. Its
    /// expiry is not checked.
    /// </summary>
    internal byte[]? CurrentCrl() => files.Read(CrlFile(state.InstallationId));

    internal CrlPublicationStatus GetCrlStatus()
    {
        lock (gate)
        {
            // Both times are set together by PublishCrl, so either both are present or no list has
            // been signed.
            PublishedCrl? published = state.CrlNextUpdateUtc is { } next && state.CrlThisUpdateUtc is { } issued
                ? new PublishedCrl(BigInteger.Parse(state.CrlNumber), issued, next) : null;
            // Example: certificates A and B are revoked but the last list covered only A, so
            // missing is [B].
            string[] missing = [.. state.Issued.Where(record => record.RevokedUtc != null && !state.CrlCovers.Contains(record.CertificateSha256)).Select(record => record.CertificateSha256)];
            string? problem = published is null ? "No revocation list has been signed yet."
                : published.NextUpdateUtc <= DateTimeOffset.UtcNow ? $"The signed revocation list expired on {published.NextUpdateUtc:yyyy-MM-dd HH:mm} UTC."
                : null;
            return new CrlPublicationStatus(published, missing, problem);
        }
    }

    /// <summary>Why a downloaded copy of the list is not the current signed list, or null when it is.</summary>
    internal string? CheckServedCrl(byte[] served, DateTimeOffset now)
    {
        try
        {
            // A CRL is SEQUENCE { tbsCertList, signatureAlgorithm, signatureValue }. The raw
            // tbsCertList bytes are what the signature covers.
            AsnReader list = new AsnReader(served, AsnEncodingRules.DER).ReadSequence();
            ReadOnlyMemory<byte> signed = list.ReadEncodedValue();
            // The algorithm identifier is skipped. Verification uses SHA-256 with PKCS#1 padding,
            // the same as SignCrl.
            list.ReadSequence();
            byte[] signature = list.ReadBitString(out _);
            using RSA? key = TrustAnchor.GetRSAPublicKey();
            // Checked only against the current root, so a list signed by a retired authority is
            // reported as not signed by this one.
            if (key is null || !key.VerifyData(signed.Span, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return "it is not signed by this installation's authority";
            AsnReader body = new AsnReader(signed, AsnEncodingRules.DER).ReadSequence();
            // tbsCertList opens with an optional version INTEGER, then the signature algorithm,
            // issuer name and thisUpdate. These are read past to reach nextUpdate.
            if (body.PeekTag().HasSameClassAndValue(Asn1Tag.Integer)) body.ReadInteger();
            body.ReadSequence();
            body.ReadEncodedValue();
            ReadTime(body);
            // nextUpdate is optional in the format. When it is absent, the list is treated as
            // expired.
            DateTimeOffset? nextUpdate = body.HasData && (body.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime) || body.PeekTag().HasSameClassAndValue(Asn1Tag.GeneralizedTime)) ? ReadTime(body) : null;
            // Parses the whole list to get its CRL number. Malformed content throws
            // CryptographicException, which is caught below.
            CertificateRevocationListBuilder.Load(served, out BigInteger number);
            if (nextUpdate is null || nextUpdate <= now) return "it has expired";
            BigInteger expected = BigInteger.Parse(state.CrlNumber);
            // A number equal to or above the stored one counts as current. For example, stored 42
            // and served 41 gives the older-list message.
            return number < expected ? $"it is an older list (number {number}; the current one is {expected})" : null;
        }
        catch (Exception exception) when (exception is AsnContentException or CryptographicException)
        {
            // Any DER or decoding failure is reported as text instead of being thrown.
            return "it is not a revocation list";
        }
    }

    /// <summary>
    /// Either time type can appear, so the tag decides which reader to call.
    /// </summary>
    private static DateTimeOffset ReadTime(AsnReader reader)
        => reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime) ? reader.ReadUtcTime() : reader.ReadGeneralizedTime();

    /// <summary>The ports this host must serve revocation lists on: the current location and every one named by an unexpired certificate.</summary>
    internal IEnumerable<int> SoupHostedCrlPorts(DateTimeOffset now)
    {
        lock (gate)
        {
            // Gathers ports from unexpired certificates whose point has this authority's path;
            // SortedSet removes duplicates. Example: a certificate issued on port 22080, then the
            // port changed to 8080, gives {8080, 22080} until that certificate expires.
            var ports = new SortedSet<int>(state.Issued.Where(record => record.NotAfterUtc > now)
                .SelectMany(record => record.DistributionPoints).Select(point => new Uri(point))
                .Where(point => point.AbsolutePath == CrlPath).Select(point => point.Port));
            // The configured port is served even before any certificate names it.
            if (state.CrlPublication == CrlPublicationMode.SoupHosted) ports.Add(state.CrlPort);
            return ports;
        }
    }

    internal IReadOnlyList<RetiredCrlPublication> RetiredCrlPublications(DateTimeOffset now)
    {
        // Only retired authorities still inside their serve time are returned, each on the path
        // CrlPath would give for its id. A missing file gives empty bytes plus a problem, so the
        // caller can report it instead of failing.
        lock (gate)
            return [.. state.Retired.Where(retired => retired.ServeUntilUtc > now).Select(retired =>
                files.Read(CrlFile(retired.InstallationId)) is { } crl
                    ? new RetiredCrlPublication(retired.InstallationId, "/crl/" + retired.InstallationId + ".crl", crl, retired.Ports, null)
                    : new RetiredCrlPublication(retired.InstallationId, "/crl/" + retired.InstallationId + ".crl", [], retired.Ports, "its final revocation list is missing"))];
    }

    /// <summary>
    /// The file is keyed by installation id, so retired authorities' final lists stay beside the
    /// current one.
    /// </summary>
    private static string CrlFile(string installationId) => "crl-" + installationId + ".crl";

    private void Update(Action<AuthorityState> change)
    {
        lock (gate)
        {
            // A JSON round trip gives a deep copy. The change is written first and then applied to
            // the live state, so a failed write leaves the live state untouched. Each change runs
            // twice, once per object, and must give the same result on both; Revoke captures its
            // time beforehand for this reason.
            AuthorityState copy = JsonSerializer.Deserialize<AuthorityState>(JsonSerializer.SerializeToUtf8Bytes(state))!;
            change(copy);
            files.WriteJson(StateFile, copy);
            change(state);
        }
    }

    /// <summary>The root with its key, encrypted with <paramref name="password"/>, and the authority's state signed by the root.</summary>
    internal byte[] ExportRecoveryPackage(string password)
    {
        // Null, empty or short passwords are refused. For example, 11 characters throws.
        if (string.IsNullOrEmpty(password) || password.Length < 12) throw new ArgumentException("Choose a recovery package password of at least 12 characters, and keep it apart from the package.");
        lock (gate)
        {
            using X509Certificate2 root = RootWithKey();
            AuthorityState copy = JsonSerializer.Deserialize<AuthorityState>(JsonSerializer.SerializeToUtf8Bytes(state))!;
            // The sealed key is bound to this host's protector, so it is blanked. The key travels
            // only in the password-protected PKCS#12.
            copy.ProtectedKey = "";
            byte[] stateBytes = JsonSerializer.SerializeToUtf8Bytes(copy);
            using RSA key = root.GetRSAPrivateKey()!;
            return JsonSerializer.SerializeToUtf8Bytes(new RecoveryPackage
            {
                Format = PackageFormat,
                InstallationId = state.InstallationId,
                CreatedUtc = DateTimeOffset.UtcNow,
                Authority = Convert.ToBase64String(root.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password)),
                State = Convert.ToBase64String(stateBytes),
                Signature = Convert.ToBase64String(key.SignData(stateBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            }, CertificateStateFileExtensions.Json);
        }
    }

    /// <summary>Opens a recovery package: the root with its key and the state it signed.</summary>
    internal static (X509Certificate2 Root, AuthorityState State) OpenRecoveryPackage(byte[] package, string password)
    {
        RecoveryPackage? opened;
        // Malformed JSON is handled the same way as a wrong format tag.
        try { opened = JsonSerializer.Deserialize<RecoveryPackage>(package); }
        catch (JsonException) { opened = null; }
        if (opened is null || opened.Format != PackageFormat) throw new InvalidDataException("This is not an Integration Host authority recovery package.");
        X509Certificate2 root;
        // EphemeralKeySet keeps the key out of any persistent key store, and Exportable lets
        // Restore export it for resealing. A wrong password or damaged data gives the password
        // message.
        try { root = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(opened.Authority), password, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet); }
        catch (CryptographicException) { throw new CryptographicException("The password does not open this recovery package."); }
        byte[] stateBytes = Convert.FromBase64String(opened.State);
        using RSA? key = root.GetRSAPublicKey();
        // The state is parsed only after its signature verifies against the key of the package's
        // own root.
        AuthorityState? state = key != null && key.VerifyData(stateBytes, Convert.FromBase64String(opened.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            ? JsonSerializer.Deserialize<AuthorityState>(stateBytes) : null;
        // The signed state must also name the header's id and embed the same root certificate, so
        // state and root from different packages cannot be paired.
        if (state is null || state.InstallationId != opened.InstallationId || Convert.FromBase64String(state.RootCertificate).AsSpan().SequenceEqual(root.RawData) == false)
        {
            // Disposed here because the caller never receives it.
            root.Dispose();
            throw new InvalidDataException("The recovery package was altered: its state is not signed by its authority.");
        }
        // The caller owns the root and must dispose it, as Restore does.
        return (root, state);
    }

    /// <summary>
    /// Writes the authority from a recovery package. Revocations recorded here after the package was made are kept;
    /// a package of another authority is refused unless <paramref name="adoptDifferentAuthority"/>.
    /// </summary>
    internal static void Restore(ICertificateStateFiles files, Func<string, ICertificateKeyProtector> protectorFor, byte[] package, string password, bool adoptDifferentAuthority)
    {
        (X509Certificate2 root, AuthorityState restored) = OpenRecoveryPackage(package, password);
        using (root)
        {
            AuthorityState? current = null;
            // An unreadable current state counts as none, so the restore goes ahead without the
            // merge or the check for a different authority.
            try { current = files.ReadJson<AuthorityState>(StateFile); }
            catch (Exception exception) when (exception is JsonException or InvalidDataException) { }
            // A different authority needs explicit consent. Without a current state, any package
            // is accepted.
            if (current != null && current.InstallationId != restored.InstallationId && !adoptDifferentAuthority)
                throw new InvalidOperationException($"The package holds authority {restored.InstallationId[..8]}, but this installation last used authority {current.InstallationId[..8]}. " +
                    "Confirm adopting the package's authority: certificates of the other one are then no longer trusted here.");
            // Merges only for the same authority. Records known here but absent from the package
            // are added, and revocations recorded here fill in unrevoked package records. For a
            // different authority, the current records are dropped.
            if (current != null && current.InstallationId == restored.InstallationId)
                foreach (IssuedCertificateRecord record in current.Issued)
                {
                    IssuedCertificateRecord? known = restored.Issued.FirstOrDefault(item => item.CertificateSha256 == record.CertificateSha256);
                    if (known is null) restored.Issued.Add(record);
                    else if (known.RevokedUtc is null && record.RevokedUtc != null) { known.RevokedUtc = record.RevokedUtc; known.RevocationReason = record.RevocationReason; }
                }
            using RSA key = root.GetRSAPrivateKey() ?? throw new InvalidDataException("The recovery package holds no authority key.");
            // The key is resealed with this host's protector for the restored id, as OpenOrCreate
            // will look it up.
            restored.ProtectedKey = Convert.ToBase64String(protectorFor(restored.InstallationId).Protect(key.ExportPkcs8PrivateKey()));
            // Cleared so GetCrlStatus reports every restored revocation as missing until
            // PublishCrl signs again. The CRL number from the package is kept.
            restored.CrlCovers = [];
            // Only the file changes. An authority instance already open keeps its old state until
            // it is reopened.
            files.WriteJson(StateFile, restored);
        }
    }

    /// <summary>
    /// Creates a new root in place of the current one. The old authority's final list revokes everything it issued
    /// and stays served until those certificates expire; its root is distrusted from now on.
    /// </summary>
    internal static void Replace(ICertificateStateFiles files, Func<string, ICertificateKeyProtector> protectorFor)
    {
        AuthorityState old = files.ReadJson<AuthorityState>(StateFile) ?? throw new InvalidOperationException("There is no authority to replace.");
        // A temporary instance used only to unseal the old root. RootWithKey below fails before
        // anything is written if the key cannot be opened.
        var previous = new InstallationCertificateAuthority(files, protectorFor(old.InstallationId), old);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Expired certificates are left out of the final list.
        IssuedCertificateRecord[] outstanding = [.. old.Issued.Where(record => record.NotAfterUtc > now)];
        // Existing revocations keep their time and reason, and the rest are revoked now with
        // CessationOfOperation. The changes go into the final list; the old state is overwritten,
        // not saved with them.
        foreach (IssuedCertificateRecord record in outstanding.Where(record => record.RevokedUtc is null))
        {
            record.RevokedUtc = now;
            record.RevocationReason = X509RevocationReason.CessationOfOperation;
        }
        // Example: outstanding certificates expiring in 30 and 85 days give 85 days. With none,
        // the result is now, and RetiredCrlPublications stops serving at once.
        DateTimeOffset serveUntil = outstanding.Select(record => record.NotAfterUtc).DefaultIfEmpty(now).Max();
        using (X509Certificate2 oldRoot = previous.RootWithKey())
            files.Write(CrlFile(old.InstallationId), SignCrl(oldRoot, outstanding, BigInteger.Parse(old.CrlNumber) + 1, now, serveUntil.AddDays(7)));
        // A new id, key and root with the same identities. Its Issued list is empty and CrlNumber
        // is "0".
        AuthorityState replacement = NewRoot(protectorFor, old.ServiceIdentities);
        replacement.CrlPublication = old.CrlPublication;
        replacement.CrlPort = old.CrlPort;
        replacement.CrlHost = old.CrlHost;
        replacement.CrlUrl = old.CrlUrl;
        // Earlier retired authorities are carried over, so their roots stay distrusted.
        replacement.Retired = [.. old.Retired, new RetiredAuthority
        {
            InstallationId = old.InstallationId,
            RootSha256 = CertificateNames.Sha256(Convert.FromBase64String(old.RootCertificate)),
            Ports = [.. outstanding.SelectMany(record => record.DistributionPoints).Select(point => new Uri(point))
                .Where(point => point.AbsolutePath == previous.CrlPath).Select(point => point.Port).Distinct()],
            ServeUntilUtc = serveUntil
        }];
        // One write switches authorities. Open instances keep the old root until they are
        // reopened.
        files.WriteJson(StateFile, replacement);
    }
}

/// <summary>A certificate issued by the installation authority for one host role, its key sealed.</summary>
internal sealed class ManagedServerCertificate
{
    /// <summary>
    /// 90 days, which Issue shortens when the root expires sooner.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromDays(90);

    public string InstallationId { get; set; } = "";
    public string CertificateSha256 { get; set; } = "";
    public string Certificate { get; set; } = "";
    public string ProtectedKey { get; set; } = "";
    public List<string> Identities { get; set; } = [];
    public ManagedCertificateUsage Usage { get; set; }
    public DateTimeOffset NotBeforeUtc { get; set; }
    public DateTimeOffset NotAfterUtc { get; set; }

    internal static ManagedServerCertificate Issue(InstallationCertificateAuthority authority, ICertificateKeyProtector protector,
        IReadOnlyList<CertificateServiceIdentity> identities, TimeProvider time, ManagedCertificateUsage usage)
    {
        using RSA key = RSA.Create(2048);
        // The first name becomes the common name. An empty list gets a placeholder name, but
        // authority.Issue then throws because it needs at least one name.
        string[] names = [.. identities.Select(identity => identity.Name)];
        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(names.FirstOrDefault() ?? "Integration Host");
        subject.AddOrganizationName("DravaZo");
        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The TimeProvider sets the validity window, while the authority records IssuedUtc from
        // the wall clock.
        DateTimeOffset now = time.GetUtcNow();
        using X509Certificate2 issued = authority.Issue(request, names, usage, now.AddMinutes(-5), now + Lifetime);
        // Exported after issuance and zeroed in finally once sealed, whether sealing succeeds or
        // throws.
        byte[] pkcs8 = key.ExportPkcs8PrivateKey();
        try
        {
            return new ManagedServerCertificate
            {
                InstallationId = authority.InstallationId,
                CertificateSha256 = CertificateNames.Sha256(issued.RawData),
                Certificate = Convert.ToBase64String(issued.RawData),
                ProtectedKey = Convert.ToBase64String(protector.Protect(pkcs8)),
                Identities = [.. names],
                Usage = usage,
                NotBeforeUtc = new DateTimeOffset(issued.NotBefore.ToUniversalTime()),
                NotAfterUtc = new DateTimeOffset(issued.NotAfter.ToUniversalTime())
            };
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    /// <summary>The certificate with its key, unsealed by <paramref name="protector"/>.</summary>
    internal X509Certificate2 Load(ICertificateKeyProtector protector)
    {
        using X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Certificate));
        // This must be the protector that sealed the key in Issue. The plain bytes are zeroed
        // after WithKey returns or throws.
        byte[] key = protector.Unprotect(Convert.FromBase64String(ProtectedKey));
        try { return CertificateNames.WithKey(certificate, key); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }
}
