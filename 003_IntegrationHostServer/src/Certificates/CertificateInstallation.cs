/*
 * Opens, restores and reissues the installation's certificate state as one unit, and holds the
 * shared value types of the lifecycle: service identities (the DNS names and addresses managed
 * certificates name), the proposal of identities from the host address, the assessment of a
 * candidate certificate for a role, and the usages a managed certificate is issued for.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Certificates.Lifecycle.Roles;
using IntegrationHost.Certificates.Lifecycle.Storage;
using IntegrationHost.Certificates.Trust;

namespace IntegrationHost.Certificates.Lifecycle;

internal enum ManagedCertificateUsage
{
    ServerOnly,
    ClientOnly
}

internal sealed class CertificateActivationException(string message) : Exception(message);

internal sealed class CertificateImportException(string message) : Exception(message);

internal sealed record ImportedCertificateSummary(string Subject, string Thumbprint, DateTimeOffset NotAfterUtc);

/// <summary>Whether the issuing authorities of imported client certificates are available to outbound requests.</summary>
internal sealed record IntermediateCacheStatus(string State, string Detail);

internal sealed record ServerCertificateAssessment(IReadOnlyList<string> Problems, IReadOnlyList<string> Unverified);

/// <summary>The authority, key protector and role selections of one opened installation.</summary>
internal sealed class CertificateManagement(InstallationCertificateAuthority authority, ICertificateKeyProtector protector, ServerCertificateRoles roles)
{
    internal InstallationCertificateAuthority Authority { get; } = authority;
    internal ICertificateKeyProtector Protector { get; } = protector;
    internal ServerCertificateRoles Roles { get; } = roles;
}

/// <summary>A DNS name or IP address that managed certificates name.</summary>
internal sealed record CertificateServiceIdentity(string Name)
{
    internal static bool TryParse(string value, out CertificateServiceIdentity identity, out string problem)
    {
        identity = null!;
        value = value.Trim().TrimEnd('.');
        if (IPAddress.TryParse(value.Trim('[', ']'), out IPAddress? address))
        {
            if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any)) { problem = "an any-address cannot be named in a certificate"; return false; }
            identity = new CertificateServiceIdentity(address.ToString());
            problem = "";
            return true;
        }
        problem = value.Contains('*') ? "wildcard names are not issued; enter each name" : value.Length > 253 ? "the name is longer than 253 characters"
            : Uri.CheckHostName(value) != UriHostNameType.Dns ? "it contains characters a host name cannot" : "";
        if (problem.Length > 0) return false;
        identity = new CertificateServiceIdentity(value.ToLowerInvariant());
        return true;
    }

    internal static CertificateServiceIdentity Parse(string value)
        => TryParse(value, out CertificateServiceIdentity identity, out string problem) ? identity : throw new InvalidDataException($"'{value}' is not a service identity: {problem}");
}

/// <summary>The identities proposed for a new authority from the host's address and the machine's names.</summary>
internal sealed record ServiceIdentityProposal(IReadOnlyList<CertificateServiceIdentity> Identities, IReadOnlyList<string> Notes)
{
    internal static ServiceIdentityProposal FromHostUrl(string hostUrl, string machineName, string? fullyQualifiedName)
    {
        var names = new List<string>();
        var notes = new List<string>();
        string host = Uri.TryCreate((hostUrl ?? "").Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0"), UriKind.Absolute, out Uri? uri) ? uri.Host.Trim('[', ']') : "";
        bool wildcard = host is "" or "0.0.0.0" or "::";
        if (!wildcard) names.Add(host);
        else notes.Add($"The host address {hostUrl} listens on every address, so the certificates name this computer's names; add the names clients use in Certificates.");
        if (fullyQualifiedName != null) names.Add(fullyQualifiedName);
        names.Add(machineName);
        names.Add("localhost");
        var identities = new List<CertificateServiceIdentity>();
        foreach (string name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            if (CertificateServiceIdentity.TryParse(name, out CertificateServiceIdentity identity, out string problem)) { if (!identities.Contains(identity)) identities.Add(identity); }
            else notes.Add($"'{name}' is not used: {problem}.");
        return new ServiceIdentityProposal(identities, notes);
    }
}

/// <summary>Checks a candidate certificate for a host role.</summary>
internal static class ServerCertificateValidation
{
    /// <summary>
    /// Problems refuse the certificate; unverified points are what could not be confirmed from here (a certificate
    /// from an organisation authority this computer does not trust, names clients may use that it does not carry).
    /// </summary>
    internal static ServerCertificateAssessment Assess(RoleSelection selection, X509Certificate2 certificate, IReadOnlyList<CertificateServiceIdentity> identities,
        X509Certificate2 trustAnchor, Func<X509Certificate2, bool> isRecordedRevoked, IReadOnlyCollection<string>? distrustedAuthorities = null, X509Certificate2[]? intermediates = null)
    {
        var problems = new List<string>();
        var unverified = new List<string>();
        DateTime now = DateTime.Now;
        bool managed = selection.Source == ServerCertificateSource.ManagedInstallation;
        if (certificate.NotAfter <= now) problems.Add($"It expired on {certificate.NotAfter:yyyy-MM-dd}.");
        if (certificate.NotBefore > now) problems.Add($"It is not valid before {certificate.NotBefore:yyyy-MM-dd HH:mm}.");
        if (!certificate.HasPrivateKey) problems.Add("Its private key is not available.");
        if (certificate.PublicKey.GetRSAPublicKey() is { KeySize: < 2048 }) problems.Add("Its RSA key is shorter than 2048 bits.");
        string wanted = selection.Role.Usage() == ManagedCertificateUsage.ClientOnly ? CertificateNames.ClientAuthentication : CertificateNames.ServerAuthentication;
        if (certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault() is { } usages && !usages.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(oid => oid.Value == wanted))
            problems.Add(wanted == CertificateNames.ClientAuthentication ? "It is not for client authentication." : "It is not for server authentication.");
        if (isRecordedRevoked(certificate)) problems.Add("It was revoked by this installation.");
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        if (intermediates != null) chain.ChainPolicy.ExtraStore.AddRange(intermediates);
        if (managed)
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(trustAnchor);
        }
        bool built = chain.Build(certificate);
        if (distrustedAuthorities != null && chain.ChainElements.Any(element => distrustedAuthorities.Contains(CertificateNames.Sha256(element.Certificate.RawData))))
            problems.Add("It was issued by an authority this installation replaced.");
        else if (managed && !built) problems.Add("It was not issued by this installation's current authority.");
        else if (!built) unverified.Add("Its issuing authority is not trusted by this computer, so clients must trust it themselves: " +
            string.Join(" ", chain.ChainStatus.Select(status => status.StatusInformation.Trim()).Distinct()));
        if (selection.Role.Usage() == ManagedCertificateUsage.ServerOnly)
        {
            string[] names = [.. CertificateNames.DnsAndIp(certificate)];
            foreach (CertificateServiceIdentity identity in identities.Where(identity => !names.Any(name => Covers(name, identity.Name))))
                (managed ? problems : unverified).Add($"It does not name {identity.Name}, which clients may use to connect.");
        }
        return new ServerCertificateAssessment(problems, unverified);
    }

    private static bool Covers(string name, string identity)
        => string.Equals(name, identity, StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("*.", StringComparison.Ordinal) && identity.IndexOf('.') is > 0 and var dot && string.Equals(name[1..], identity[dot..], StringComparison.OrdinalIgnoreCase);
}

/// <summary>Opens the installation's certificate state as a whole.</summary>
internal static class CertificateInstallation
{
    /// <summary>
    /// Opens the authority (creating it on first use), the key protector of its installation and the role selections.
    /// </summary>
    internal static CertificateManagement Open(ICertificateStateFiles files, Func<string, ICertificateKeyProtector> protectorFor, IServerCertificateStore serverStore,
        string? legacyDefaultThumbprint, Func<IReadOnlyList<CertificateServiceIdentity>> newIdentities)
    {
        var authority = InstallationCertificateAuthority.OpenOrCreate(files, protectorFor, newIdentities);
        ICertificateKeyProtector protector = protectorFor(authority.InstallationId);
        return new CertificateManagement(authority, protector, ServerCertificateRoles.Open(files, protector, serverStore, legacyDefaultThumbprint));
    }

    /// <summary>Writes the authority from its recovery package; <paramref name="note"/> hears what was kept from the current state.</summary>
    internal static void RestoreAuthority(ICertificateStateFiles files, Func<string, ICertificateKeyProtector> protectorFor, byte[] package, string password,
        Action<string>? note, bool adoptDifferentAuthority)
    {
        InstallationCertificateAuthority.Restore(files, protectorFor, package, password, adoptDifferentAuthority);
        note?.Invoke("The authority was restored; revocations recorded here after the package was made were kept.");
    }

    /// <summary>
    /// A failed first start may keep the host's earlier certificate configuration; once an authority exists, a failure fails closed.
    /// </summary>
    internal static bool AllowsPreviousConfiguration(ICertificateStateFiles files) => !InstallationCertificateAuthority.Exists(files);

    internal static TlsTrustEvaluator OutboundEvaluatorAfterFailedOpen(ICertificateStateFiles? files)
        => files != null && AllowsPreviousConfiguration(files) ? TlsTrustEvaluator.Platform
            : TlsTrustEvaluator.Unavailable("the certificate management state could not be loaded");

    /// <summary>
    /// Gives every role that uses a managed certificate one from the current authority when its certificate is from
    /// another authority, revoked, or its key can no longer be unsealed. Returns one line per reissued role.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ReissueForCurrentAuthorityAsync(CertificateManagement management, ServerCertificateActivator activator,
        CancellationToken cancellation = default)
    {
        var lines = new List<string>();
        foreach (ServerCertificateRole role in Enum.GetValues<ServerCertificateRole>())
        {
            RoleSelection selection = management.Roles.Selection(role);
            if (selection.Source != ServerCertificateSource.ManagedInstallation) continue;
            ManagedServerCertificate? managed = selection.ManagedSha256 is { } sha ? management.Roles.FindManaged(sha) : null;
            X509Certificate2? loaded = null;
            string? reason = managed is null ? "it had no managed certificate"
                : managed.InstallationId != management.Authority.InstallationId ? "its certificate was issued by a replaced authority"
                : management.Authority.IssuedCertificates.Any(record => record.CertificateSha256 == managed.CertificateSha256 && record.RevokedUtc != null) ? "its certificate was revoked"
                : !management.Roles.TryLoad(selection, out loaded, out string? problem) ? "its certificate could not be loaded (" + problem + ")"
                : null;
            loaded?.Dispose();
            if (reason is null) continue;
            var certificate = ManagedServerCertificate.Issue(management.Authority, management.Protector, management.Authority.ServiceIdentities, TimeProvider.System, role.Usage());
            ActivationJournal journal = await activator.ActivateAsync(management.Roles.AddManaged(role, certificate, "Reissued because " + reason + "."), cancellation).ConfigureAwait(false);
            lines.Add($"{role}: {journal.Phase}. {journal.Detail}");
        }
        return lines;
    }
}
