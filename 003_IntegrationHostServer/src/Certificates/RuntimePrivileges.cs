/*
 * The lower-privilege (Restricted) service mode on Windows: the service itself may not change
 * HTTP.sys, so a separately installed privileged helper holds the URL reservations and SSL
 * bindings, and the service checks what it relies on before it uses it. The guard is enabled and
 * given the helper's certificate provisioner by the host when it runs in that mode; the checks read
 * HTTP.sys through netsh, which every Windows has. The records are the provisioner's answers.
 */
using System.Diagnostics;

namespace DravaZo.RuntimePrivileges;

/// <summary>
/// Raised when HTTP.sys lacks a reservation or binding that the helper should have made, or netsh
/// cannot be started.
/// </summary>
internal sealed class RuntimeProvisioningRequiredException(string message) : Exception(message);

/// <summary>
/// Static and process-wide: IsEnabled and CertificateProvisioner are set by the host, and the
/// Ensure methods run netsh on every call.
/// </summary>
internal static class RuntimePrivilegeGuard
{
    /// <summary>Whether the service runs in the Restricted mode with the privileged helper.</summary>
    internal static bool IsEnabled { get; set; }

    /// <summary>The helper's certificate provisioner for HTTP.sys bindings, when it is installed.</summary>
    internal static IHttpSysCertificateProvisioner? CertificateProvisioner { get; set; }

    /// <summary>Confirms that HTTP.sys holds a URL reservation for the prefix.</summary>
    internal static void EnsureHttpSysUrlReservation(string prefix)
    {
        // The check is a case-insensitive substring search of netsh's text for the prefix. The
        // exit code is not examined, so any output that contains the prefix passes.
        string shown = Netsh($"http show urlacl url={prefix}");
        if (shown.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) < 0)
            throw new RuntimeProvisioningRequiredException("HTTP.sys holds no URL reservation for " + prefix + "; the privileged helper must create it.");
    }

    /// <summary>Confirms that the SSL binding of the prefix's address and port presents the thumbprint for this application.</summary>
    internal static void EnsureHttpSysEndpoint(string prefix, string applicationId, string thumbprint)
    {
        Uri uri = new(prefix.Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0"));
        string ipPort = (uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6 ? uri.Host : "0.0.0.0") + ":" + uri.Port;
        string shown = Netsh($"http show sslcert ipport={ipPort}");
        // Whitespace is removed so the thumbprint and application id are found however netsh
        // spaces or wraps them.
        string compact = new(shown.Where(character => !char.IsWhiteSpace(character)).ToArray());
        // Both the thumbprint and the application id (with braces trimmed, so either form of the
        // id matches) must appear somewhere in the binding text.
        if (compact.IndexOf(thumbprint, StringComparison.OrdinalIgnoreCase) < 0 || compact.IndexOf(applicationId.Trim('{', '}'), StringComparison.OrdinalIgnoreCase) < 0)
            throw new RuntimeProvisioningRequiredException("The HTTP.sys binding of " + ipPort + " does not present certificate " + thumbprint + " for this application.");
    }

    /// <summary>
    /// Windows only. Only standard output is returned, whatever the exit code.
    /// </summary>
    private static string Netsh(string arguments)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("HTTP.sys exists only on Windows.");
        using Process process = Process.Start(new ProcessStartInfo("netsh", arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })
            ?? throw new RuntimeProvisioningRequiredException("netsh could not be started.");
        // Reads all output before waiting for exit, so a full output pipe cannot stall netsh while
        // this waits.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }
}

/// <summary>The privileged helper's certificate renewal operations for one HTTP.sys endpoint policy.</summary>
internal interface IHttpSysCertificateProvisioner
{
    Task<HttpSysCertificateOperationResult> ProposeRenewalPolicyAsync(HttpSysCertificatePolicyRequest request, CancellationToken cancellationToken);
    Task<HttpSysCertificateApprovalStatus> GetApprovalStatusAsync(Guid policyId, CancellationToken cancellationToken);
    /// <summary>
    /// The KeyId in the returned key is what InstallLeafAsync takes for the same policy.
    /// </summary>
    Task<HttpSysCertificateKey> CreateKeyAsync(Guid policyId, Guid operationId, CancellationToken cancellationToken);
    Task<HttpSysInstalledCertificate> InstallLeafAsync(Guid policyId, Guid keyId, byte[] leafDer, IReadOnlyList<byte[]> authorityChainDer, CancellationToken cancellationToken);
    /// <summary>
    /// The receipt's ActivationId is the id that CommitAsync, RollbackAsync and
    /// WithdrawEligibilityAsync take.
    /// </summary>
    Task<HttpSysBindingChangeReceipt> ActivateAsync(Guid policyId, Guid operationId, string expectedCurrentThumbprint, string newThumbprint, DateTimeOffset? previousCertificateEligibleUntil, CancellationToken cancellationToken);
    Task<HttpSysBindingChangeReceipt> CommitAsync(Guid policyId, Guid activationId, string activatedThumbprint, CancellationToken cancellationToken);
    Task<HttpSysBindingChangeReceipt> RollbackAsync(Guid policyId, Guid activationId, string activatedThumbprint, DateTimeOffset? previousCertificateEligibleUntil, DateTimeOffset? candidateCertificateEligibleUntil, CancellationToken cancellationToken);
    Task<HttpSysCertificateOperationResult> WithdrawEligibilityAsync(Guid policyId, Guid activationId, CancellationToken cancellationToken);
    Task<HttpSysCertificateOperationResult> RetireLeafAsync(Guid policyId, string thumbprint, CancellationToken cancellationToken);
    Task<HttpSysCertificatePolicyStatus> GetStatusAsync(Guid policyId, CancellationToken cancellationToken);
}

internal enum HttpSysCertificateApprovalState
{
    None,
    Pending,
    Approved,
    Denied,
    Expired
}

internal sealed record HttpSysCertificatePolicyRequest(string EndpointPrefix, string AuthoritySubjectPublicKeyInfoSha256, string AuthorityCertificateSha256,
    IReadOnlyList<string> SubjectAlternativeNames, string KeyAlgorithm, int MaximumLeafLifetimeDays, string? AdoptExistingThumbprint,
    bool AdministratorAttestsNoExtendedBindingParameters, Guid? ReplacesPolicyId);

internal sealed record HttpSysCertificateOperationResult(bool Succeeded, string Status, string Message, Guid? RequestId);

internal sealed record HttpSysCertificateApprovalStatus(Guid PolicyId, HttpSysCertificateApprovalState State, DateTimeOffset? ExpiresAt, string? Message);

internal sealed record HttpSysCertificateKey(Guid PolicyId, Guid KeyId, byte[] CertificateSigningRequestDer, string SubjectPublicKeyInfoSha256, string KeyAlgorithm, DateTimeOffset ExpiresAt);

internal sealed record HttpSysInstalledCertificate(Guid PolicyId, Guid KeyId, string Thumbprint, string CertificateSha256, DateTimeOffset NotBefore, DateTimeOffset NotAfter, string Status);

/// <summary>
/// Settings of one HTTP.sys SSL binding as reported by the provisioner; Digest summarises them.
/// </summary>
internal sealed record HttpSysBindingState(string IpPort, string CertificateHash, string ApplicationId, string? StoreName, int CertCheckMode, int RevocationFreshnessTime,
    int RevocationUrlRetrievalTimeout, string? SslCtlIdentifier, string? SslCtlStoreName, int Flags, string Digest);

internal sealed record HttpSysBindingChangeReceipt(Guid PolicyId, Guid ActivationId, string Outcome, HttpSysBindingState? Before, HttpSysBindingState? After, HttpSysBindingState? Observed,
    string? PreviousThumbprint, string? NewThumbprint, string? Detail, DateTimeOffset RecordedAt);

internal sealed record HttpSysActivationState(Guid ActivationId, string? Stage, string? Status, string? PreviousThumbprint, string? NewThumbprint, string? BeforeDigest, string? AfterDigest,
    DateTimeOffset? PreviousEligibleUntil, DateTimeOffset? CandidateEligibleUntil, string? Detail, DateTimeOffset UpdatedAt);

internal sealed record HttpSysOutstandingKey(Guid KeyId, string Status, string SubjectPublicKeyInfoSha256, DateTimeOffset ExpiresAt);

internal sealed record HttpSysCertificatePolicyTransfer(Guid FromPolicyId, Guid ToPolicyId, string Endpoint, string BindingDigest, DateTimeOffset TransferredAt, IReadOnlyList<string> NonRestorableCertificates);

/// <summary>
/// Receipts, activation state and transfers all refer to bindings through HttpSysBindingState, so
/// their digests can be compared.
/// </summary>
internal sealed record HttpSysCertificatePolicyStatus(Guid PolicyId, HttpSysBindingState? OwnedBinding, string? OwnedBindingOrigin, HttpSysActivationState? Activation,
    IReadOnlyList<HttpSysOutstandingKey> OutstandingKeys, IReadOnlyList<HttpSysInstalledCertificate>? Leaves, bool ReadOnly, HttpSysCertificatePolicyTransfer? Transfer);
