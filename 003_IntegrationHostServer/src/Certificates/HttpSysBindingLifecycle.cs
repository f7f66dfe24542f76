/*
 * Managed HTTP.sys certificate bindings (Windows, Restricted service mode). The service may not
 * touch HTTP.sys itself: for each endpoint (address:port) it proposes a renewal policy to the
 * privileged helper, which an administrator approves on the server. Under an approved policy the
 * helper creates a key and a signing request, this installation's authority issues the leaf, the
 * helper installs and activates it, a live handshake confirms what the endpoint presents, and the
 * activation is committed (or rolled back). A revoked or withdrawn binding is refused: the
 * receivers on it are stopped until a replacement is bound. State is kept in httpsys.json.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Certificates.Lifecycle.Monitoring;
using IntegrationHost.Certificates.Lifecycle.Storage;

namespace IntegrationHost.Certificates.Lifecycle.HttpSys;

internal enum HttpSysApprovalState
{
    None,
    Pending,
    Approved,
    Denied,
    Expired
}

internal enum HttpSysLogLevel
{
    Info,
    Warn,
    Error
}

/// <summary>
/// Holds what the helper receives for one endpoint. It names the issuing authority twice, once by
/// the SHA-256 of its public key info and once by the SHA-256 of its certificate. It also carries
/// the names and key algorithm the leaf must use, the longest leaf lifetime, an optional binding to
/// adopt, and the policy this proposal replaces.
/// </summary>
internal sealed record HttpSysPolicyProposal(string EndpointPrefix, string AuthoritySubjectPublicKeyInfoSha256, string AuthorityCertificateSha256, IReadOnlyList<string> SubjectAlternativeNames,
    string KeyAlgorithm, int MaximumLeafLifetimeDays, string? AdoptExistingThumbprint, bool AdministratorAttestsNoExtendedBindingParameters, Guid? ReplacesPolicyId);
internal sealed record HttpSysHelperResult(bool Succeeded, string Status, string Message, Guid? RequestId);
internal sealed record HttpSysApprovalStatus(Guid PolicyId, HttpSysApprovalState State, DateTimeOffset? ExpiresAt, string Message);
internal sealed record HttpSysHelperKey(Guid PolicyId, Guid KeyId, byte[] CertificateSigningRequestDer, string SubjectPublicKeyInfoSha256, string KeyAlgorithm, DateTimeOffset ExpiresAt);
internal sealed record HttpSysHelperLeaf(Guid PolicyId, Guid KeyId, string Thumbprint, string CertificateSha256, DateTimeOffset NotBefore, DateTimeOffset NotAfter, string Status);
internal sealed record HttpSysBindingObservation(string IpPort, string CertificateHash, string ApplicationId, string Digest);
/// <summary>
/// Before, After and Observed are the helper's views of the binding around an activation. Only
/// Outcome and Detail are read by the lifecycle.
/// </summary>
internal sealed record HttpSysHelperReceipt(Guid PolicyId, Guid ActivationId, string Outcome, HttpSysBindingObservation? Before, HttpSysBindingObservation? After, HttpSysBindingObservation? Observed,
    string? PreviousThumbprint, string? NewThumbprint, string Detail);
internal sealed record HttpSysHelperActivation(Guid ActivationId, string Stage, string Status, string? PreviousThumbprint, string? NewThumbprint, string Detail);
/// <summary>
/// Only Activation is read here. An Activation whose Status is neither Committed nor RolledBack
/// makes reconciliation stop at RecoveryRequired.
/// </summary>
internal sealed record HttpSysHelperStatus(Guid PolicyId, HttpSysBindingObservation? OwnedBinding, string OwnedBindingOrigin, HttpSysHelperActivation? Activation, IReadOnlyList<HttpSysHelperLeaf> Leaves, bool ReadOnly);

/// <summary>
/// Status carries the helper's own refusal code. ReconcileEndpointAsync writes that code into the
/// endpoint's report as its stage, with the message as detail.
/// </summary>
internal sealed class HttpSysHelperRefusedException(string status, string detail, Exception inner) : Exception(status + ": " + detail, inner)
{
    internal string Status { get; } = status;
}

/// <summary>The privileged helper's certificate operations, as the binding lifecycle uses them.</summary>
internal interface IHttpSysBindingHelper
{
    Task<HttpSysHelperResult> ProposePolicyAsync(HttpSysPolicyProposal proposal, CancellationToken cancellation);
    Task<HttpSysApprovalStatus> GetApprovalStatusAsync(Guid policyId, CancellationToken cancellation);
    Task<HttpSysHelperKey> CreateKeyAsync(Guid policyId, Guid operationId, CancellationToken cancellation);
    Task<HttpSysHelperLeaf> InstallLeafAsync(Guid policyId, Guid keyId, byte[] leafDer, IReadOnlyList<byte[]> authorityChainDer, CancellationToken cancellation);
    Task<HttpSysHelperReceipt> ActivateAsync(Guid policyId, Guid activationId, string expectedCurrentThumbprint, string newThumbprint, DateTimeOffset? previousCertificateEligibleUntil, CancellationToken cancellation);
    Task<HttpSysHelperReceipt> CommitAsync(Guid policyId, Guid activationId, string activatedThumbprint, CancellationToken cancellation);
    Task<HttpSysHelperReceipt> RollbackAsync(Guid policyId, Guid activationId, string activatedThumbprint, DateTimeOffset? previousCertificateEligibleUntil, DateTimeOffset? candidateCertificateEligibleUntil, CancellationToken cancellation);
    Task<HttpSysHelperResult> WithdrawEligibilityAsync(Guid policyId, Guid activationId, CancellationToken cancellation);
    Task<HttpSysHelperResult> RetireLeafAsync(Guid policyId, string thumbprint, CancellationToken cancellation);
    Task<HttpSysHelperStatus> GetStatusAsync(Guid policyId, CancellationToken cancellation);
}

/// <summary>Starts, stops and logs for the workflows whose receivers listen on managed bindings.</summary>
internal interface IHttpSysWorkflowControl
{
    bool IsRunning(Guid workflowId);
    void Stop(Guid workflowId);
    void Start(Guid workflowId);
    void Log(HttpSysLogLevel level, string message, Exception? exception = null);
}

/// <summary>A receiver URL that wants a managed binding, with the names the binding's certificate must carry.</summary>
internal sealed record HttpSysRegistration(string Url, Guid WorkflowId, string[] Identities);

internal sealed record HttpSysBoundCertificate(string Thumbprint, string CertificateSha256, DateTimeOffset NotAfter, IReadOnlyList<string> Names);

internal sealed record HttpSysBindingReport(string EndpointPrefix, IReadOnlyList<string> UrlPrefixes, IReadOnlyList<Guid> Workflows, string Stage, string Detail,
    bool NeedsAdministrator, bool Refused, HttpSysBoundCertificate? Bound);

internal sealed record HttpSysBindingUse(string? ManagedThumbprint, string? Problem);

/// <summary>Confirms with a live handshake which certificate an HTTP.sys endpoint presents.</summary>
internal sealed class HttpSysConfirmationRoute(Action<string, string> requireCheckedScope, Func<string, IDisposable?> openRegistration)
{
    /// <summary>The thumbprint the endpoint of <paramref name="prefix"/> presents, or null when it presents none.</summary>
    internal async Task<string?> PresentedAsync(string prefix, string expectedThumbprint, CancellationToken cancellation)
    {
        // The scope check runs before any registration is opened or any socket is connected, so a
        // refused scope leaves nothing to dispose.
        requireCheckedScope(prefix, expectedThumbprint);
        using IDisposable? registration = openRegistration(prefix);
        string endpoint = HttpSysBindingLifecycle.EndpointFor(prefix, out string? problem) ?? throw new InvalidOperationException(problem);
        int colon = endpoint.LastIndexOf(':');
        string address = endpoint[..colon] is "0.0.0.0" ? "127.0.0.1" : endpoint[..colon] is "[::]" ? "::1" : endpoint[..colon].Trim('[', ']');
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The caller's token is linked, so the connect and handshake end after ten seconds or when
        // the caller cancels, whichever comes first.
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var client = new TcpClient();
        await client.ConnectAsync(address, int.Parse(endpoint[(colon + 1)..]), timeout.Token).ConfigureAwait(false);
        // Every server certificate is accepted because the handshake only serves to read which
        // certificate is presented. Validation would reject the very leaf being tested before it
        // could be compared.
        using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "localhost" }, timeout.Token).ConfigureAwait(false);
        // Hashes the DER bytes with SHA-1 as uppercase hex, the same form as an X.509 thumbprint.
        // ReplaceLeafAsync compares it to the installed leaf's thumbprint ignoring case.
        return tls.RemoteCertificate is { } presented ? Convert.ToHexString(SHA1.HashData(presented.GetRawCertData())) : null;
    }
}

/// <summary>Names what keeps a prefix from being bound (its URL reservation), before anything is proposed.</summary>
internal sealed class HttpSysReservationPreflight(Action<string> requireReservation)
{
    /// <summary>
    /// Returns null when the reservation check passes. Only InvalidOperationException,
    /// PlatformNotSupportedException and IOException become a message; any other exception reaches
    /// the caller.
    /// </summary>
    internal string? ProblemFor(string prefix)
    {
        try { requireReservation(prefix); return null; }
        catch (Exception exception) when (exception is InvalidOperationException or PlatformNotSupportedException or IOException) { return exception.Message; }
    }
}

/// <summary>
/// Every read and write of httpsys.json goes through Load and Change under gate. Helper calls and
/// the handshake run outside the lock, so each step stores its result with a separate Change.
/// </summary>
internal sealed class HttpSysBindingLifecycle(ICertificateStateFiles files, IHttpSysBindingHelper helper, Func<InstallationCertificateAuthority> authority,
    Func<string, string, CancellationToken, Task<string?>> presented, Func<string, string?> problemFor)
{
    private const string FileName = "httpsys.json";
    /// <summary>
    /// Used both as the issued leaf's validity and as the proposed maximum lifetime. It also
    /// estimates a bound leaf's start date as NotAfter minus 90 days.
    /// </summary>
    private const int LeafLifetimeDays = 90;
    private readonly object gate = new();
    /// <summary>
    /// Keyed by URL, ignoring case. It remembers every receiver that asked for a binding, so
    /// ReconcileAsync also covers URLs missing from the registrations it is given.
    /// </summary>
    private readonly Dictionary<string, (string Url, Guid WorkflowId)> acquired = new(StringComparer.OrdinalIgnoreCase);

    internal sealed class EndpointState
    {
        public Guid? PolicyId { get; set; }
        public string PolicyAuthoritySha256 { get; set; } = "";
        /// <summary>
        /// Holds the name of the last reported step, such as AwaitingApproval, Bound or RolledBack.
        /// NotProposed is only the value of an endpoint never reported.
        /// </summary>
        public string Stage { get; set; } = "NotProposed";
        public string Detail { get; set; } = "";
        public bool NeedsAdministrator { get; set; }
        public bool Refused { get; set; }
        /// <summary>
        /// Holds the thumbprint of an existing binding verified by RecordVerifiedExistingBinding.
        /// It is offered for adoption only while nothing managed is bound, and is cleared once a
        /// managed leaf is bound.
        /// </summary>
        public string? AdoptThumbprint { get; set; }
        public HttpSysBoundCertificate? Bound { get; set; }
        public List<string> UrlPrefixes { get; set; } = [];
        public List<Guid> Workflows { get; set; } = [];
    }

    /// <summary>The endpoint (address:port) a URL binds in HTTP.sys, or null with the reason it cannot be managed.</summary>
    internal static string? EndpointFor(string url, out string? problem)
    {
        problem = null;
        if (!Uri.TryCreate((url ?? "").Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0"), UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            problem = "it is not an https:// address";
        else if (uri.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6))
            problem = $"it names the host {uri.Host}; a managed binding serves an address (use + or an IP address)";
        else
            return (uri.HostNameType == UriHostNameType.IPv6 ? "[" + uri.Host.Trim('[', ']') + "]" : uri.Host) + ":" + uri.Port;
        return null;
    }

    /// <summary>
    /// Reads httpsys.json afresh on each access and copies it into reports. Changes made after the
    /// read are not reflected.
    /// </summary>
    internal IReadOnlyList<HttpSysBindingReport> Reports
    {
        get
        {
            lock (gate)
                return [.. Load().Select(entry => new HttpSysBindingReport(entry.Key, entry.Value.UrlPrefixes, entry.Value.Workflows, entry.Value.Stage, entry.Value.Detail,
                    entry.Value.NeedsAdministrator, entry.Value.Refused, entry.Value.Bound))];
        }
    }

    /// <summary>The managed binding's thumbprint for a receiver, or why it cannot be used now.</summary>
    internal HttpSysBindingUse Acquire(string prefix, Guid workflowId, string[] identities)
    {
        // An unmanageable URL throws here instead of returning a problem, since a receiver should
        // never have asked for one.
        string endpoint = EndpointFor(prefix, out string? problem) ?? throw new ArgumentException(problem);
        lock (gate)
        {
            // The request is remembered before the state is examined, so even a refused or
            // unproposed prefix is included in the next reconciliation.
            acquired[prefix] = (prefix, workflowId);
            Dictionary<string, EndpointState> all = Load();
            // When no state exists the caller is told proposal is pending. When the endpoint is
            // known but unbound, its last stage and detail explain why.
            if (!all.TryGetValue(endpoint, out EndpointState? state) || state.Bound is null)
                return new HttpSysBindingUse(null, state is null ? "it has not been proposed yet; the next certificate check proposes it." : $"{state.Stage}: {state.Detail}");
            if (state.Refused) return new HttpSysBindingUse(null, "its certificate is refused: " + state.Detail);
            // An expired certificate still returns its thumbprint, together with a problem, so the
            // caller sees both.
            return new HttpSysBindingUse(state.Bound.Thumbprint, state.Bound.NotAfter <= DateTimeOffset.UtcNow ? "its certificate has expired; the next certificate check replaces it." : null);
        }
    }

    /// <summary>Records a binding that was verified to present <paramref name="thumbprint"/>, so the policy adopts it instead of replacing it blindly.</summary>
    internal void RecordVerifiedExistingBinding(string prefix, string thumbprint)
    {
        string endpoint = EndpointFor(prefix, out string? problem) ?? throw new ArgumentException(problem);
        // Keeps only hex digits and upper-cases them, so "ab:cd…" with separators becomes a bare
        // 40-digit thumbprint. Anything that is not 20 bytes of SHA-1 is rejected.
        string exact = new string((thumbprint ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        if (exact.Length != 40) throw new ArgumentException("A complete SHA-1 thumbprint is required.");
        Change(endpoint, state => state.AdoptThumbprint = exact);
    }

    /// <summary>Brings every registered endpoint one step closer to a bound, current managed certificate.</summary>
    internal async Task ReconcileAsync(IReadOnlyList<HttpSysRegistration> registrations, CancellationToken cancellation)
    {
        IEnumerable<HttpSysRegistration> known;
        // Acquired receivers whose workflow is missing from the given registrations are added with
        // no identities. They only contribute their URL and workflow to the grouping.
        lock (gate) known = [.. registrations, .. acquired.Values.Where(item => registrations.All(registration => registration.WorkflowId != item.WorkflowId)).Select(item => new HttpSysRegistration(item.Url, item.WorkflowId, []))];
        // URLs sharing an address:port share one binding, so they are grouped by endpoint. URLs
        // that cannot be managed produce a null key and are skipped.
        foreach (var group in known.GroupBy(registration => EndpointFor(registration.Url, out _)).Where(group => group.Key != null))
        {
            string endpoint = group.Key!;
            // The certificate must carry the union of every receiver's identities on this
            // endpoint, compared ignoring case.
            string[] names = [.. group.SelectMany(registration => registration.Identities).Distinct(StringComparer.OrdinalIgnoreCase)];
            // Records which URLs and workflows use the endpoint before any helper call. This way
            // the listener scopes can stop or start them even when the step below fails.
            Change(endpoint, state => { state.UrlPrefixes = [.. group.Select(item => item.Url).Distinct()]; state.Workflows = [.. group.Select(item => item.WorkflowId).Distinct()]; });
            // The first URL in the group stands for the endpoint in the reservation check, the
            // proposal and the handshake.
            await ReconcileEndpointAsync(endpoint, group.First().Url, names, cancellation).ConfigureAwait(false);
        }
    }

    private async Task ReconcileEndpointAsync(string endpoint, string prefix, string[] names, CancellationToken cancellation)
    {
        // A missing URL reservation stops everything else for this endpoint and is reported as
        // needing an administrator.
        if (problemFor(prefix) is { } reservation) { Report(endpoint, "NotApplied", reservation, true); return; }
        InstallationCertificateAuthority issuer = authority();
        string authoritySha = CertificateNames.Sha256(issuer.TrustAnchor.RawData);
        EndpointState state = Snapshot(endpoint);
        try
        {
            // A policy is proposed when none exists or when the authority's trust anchor hash
            // changed. The old policy id is passed as the one being replaced, and an adoption
            // thumbprint is offered only when nothing is bound yet.
            if (state.PolicyId is not { } policy || state.PolicyAuthoritySha256 != authoritySha)
            {
                HttpSysHelperResult proposed = await helper.ProposePolicyAsync(new HttpSysPolicyProposal(prefix,
                    CertificateNames.Sha256(issuer.TrustAnchor.PublicKey.ExportSubjectPublicKeyInfo()), authoritySha, names.Length > 0 ? names : [.. issuer.ServiceIdentities.Select(identity => identity.Name)],
                    "RSA-2048", LeafLifetimeDays, state.Bound is null ? state.AdoptThumbprint : null, false, state.PolicyId), cancellation).ConfigureAwait(false);
                // Nothing is stored on failure, so the next check proposes again.
                if (!proposed.Succeeded || proposed.RequestId is not { } requested) { Report(endpoint, "HelperUnavailable", $"{proposed.Status}: {proposed.Message}", true); return; }
                Change(endpoint, current => { current.PolicyId = requested; current.PolicyAuthoritySha256 = authoritySha; });
                Report(endpoint, "AwaitingApproval", proposed.Message, true);
                return;
            }
            HttpSysApprovalStatus approval = await helper.GetApprovalStatusAsync(policy, cancellation).ConfigureAwait(false);
            // Approved matches no case and falls through to the key, issue and activation path
            // below.
            switch (approval.State)
            {
                case HttpSysApprovalState.Pending: Report(endpoint, "AwaitingApproval", approval.Message, true); return;
                case HttpSysApprovalState.Denied: Report(endpoint, "Denied", approval.Message, true); return;
                // Clearing PolicyId sends the next reconciliation back into the proposal branch
                // above.
                case HttpSysApprovalState.None or HttpSysApprovalState.Expired:
                    Change(endpoint, current => current.PolicyId = null);
                    Report(endpoint, "ProposalExpired", approval.Message + " It is proposed again at the next check.", true);
                    return;
            }
            HttpSysHelperStatus status = await helper.GetStatusAsync(policy, cancellation).ConfigureAwait(false);
            // An activation still in progress could leave the binding in an unknown state, so no
            // new activation starts until it is resolved.
            if (status.Activation is { } interrupted && interrupted.Status is not ("Committed" or "RolledBack"))
            {
                Report(endpoint, "RecoveryRequired", $"An activation ({interrupted.Stage}) did not finish: {interrupted.Detail}", true);
                return;
            }
            HttpSysBoundCertificate? bound = state.Bound;
            // Revoked means this authority issued the bound certificate and has since revoked it.
            // Foreign means the authority has no record of it, for example after the authority was
            // replaced.
            bool revoked = bound != null && issuer.IssuedCertificates.Any(record => record.CertificateSha256 == bound.CertificateSha256 && record.RevokedUtc != null);
            bool foreign = bound != null && issuer.IssuedCertificates.All(record => record.CertificateSha256 != bound.CertificateSha256);
            // The binding is kept only if it is trusted, carries every required name, and is not
            // due for renewal. Renewal is judged from an estimated start of NotAfter minus 90
            // days.
            if (bound != null && !revoked && !foreign && names.All(bound.Names.Contains)
                && !CertificateExpiryPolicy.ManagedRenewalDue(bound.NotAfter.AddDays(-LeafLifetimeDays), bound.NotAfter, DateTimeOffset.UtcNow))
            {
                Report(endpoint, "Bound", $"Presents {bound.Thumbprint}, valid until {bound.NotAfter:yyyy-MM-dd}.", false, refused: false);
                return;
            }
            // Marked refused before replacing, so that if replacement fails the listener scopes
            // still stop the receivers on the untrusted certificate.
            if (revoked || foreign) Change(endpoint, current => current.Refused = true);
            await ReplaceLeafAsync(endpoint, prefix, policy, issuer, names.Length > 0 ? names : [.. issuer.ServiceIdentities.Select(identity => identity.Name)], bound, cancellation).ConfigureAwait(false);
        }
        catch (HttpSysHelperRefusedException refused) { Report(endpoint, refused.Status, refused.Message, true); }
        catch (Exception exception) when (exception is DravaZo.RuntimePrivileges.RuntimeProvisioningRequiredException or InvalidOperationException or IOException or CryptographicException)
        {
            Report(endpoint, "HelperUnavailable", exception.Message, true);
        }
    }

    private async Task ReplaceLeafAsync(string endpoint, string prefix, Guid policy, InstallationCertificateAuthority issuer, string[] names, HttpSysBoundCertificate? bound, CancellationToken cancellation)
    {
        // Each run creates a new key with a new operation id. The private key stays with the
        // helper, and only its signing request comes back.
        HttpSysHelperKey key = await helper.CreateKeyAsync(policy, Guid.NewGuid(), cancellation).ConfigureAwait(false);
        CertificateRequest request = CertificateRequest.LoadSigningRequest(key.CertificateSigningRequestDer, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        using X509Certificate2 issued = issuer.Issue(request, names, ManagedCertificateUsage.ServerOnly, now.AddMinutes(-5), now.AddDays(LeafLifetimeDays));
        // Only the trust anchor is sent as the chain, because the authority issues leaves
        // directly.
        HttpSysHelperLeaf leaf = await helper.InstallLeafAsync(policy, key.KeyId, issued.RawData, [issuer.TrustAnchor.RawData], cancellation).ConfigureAwait(false);
        Guid activation = Guid.NewGuid();
        // The helper is told which certificate it should find bound: the managed one, else the
        // verified adopted one, else none as an empty string.
        string previous = bound?.Thumbprint ?? Snapshot(endpoint).AdoptThumbprint ?? "";
        // The previous certificate stays eligible for one more day after activation.
        HttpSysHelperReceipt receipt = await helper.ActivateAsync(policy, activation, previous, leaf.Thumbprint, now.AddDays(1), cancellation).ConfigureAwait(false);
        string? shown;
        // Connection, TLS or timeout failures are treated as no answer, which leads to rollback.
        // If the caller cancelled, the exception propagates instead.
        try { shown = await presented(prefix, leaf.Thumbprint, cancellation).ConfigureAwait(false); }
        catch (Exception exception) when (exception is SocketException or IOException or OperationCanceledException or InvalidOperationException or System.Security.Authentication.AuthenticationException && !cancellation.IsCancellationRequested)
        { shown = null; }
        if (!string.Equals(shown, leaf.Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            // Rolls back the new leaf, giving it eligibility only until now. That moment was
            // captured before issuance, so the failed candidate is already ineligible.
            HttpSysHelperReceipt undone = await helper.RollbackAsync(policy, activation, leaf.Thumbprint, null, now, cancellation).ConfigureAwait(false);
            Report(endpoint, "RolledBack", $"The endpoint did not present the new certificate ({shown ?? "no answer"}); the activation was rolled back: {undone.Detail}", true);
            return;
        }
        await helper.CommitAsync(policy, activation, leaf.Thumbprint, cancellation).ConfigureAwait(false);
        // The old managed leaf is retired only after the commit succeeds, so there is always a
        // certificate to fall back to until then.
        if (bound != null) await helper.RetireLeafAsync(policy, bound.Thumbprint, cancellation).ConfigureAwait(false);
        Change(endpoint, state =>
        {
            // The certificate hash is stored lowercased, and the names recorded are the ones the
            // leaf was issued for. ReconcileEndpointAsync compares against both.
            state.Bound = new HttpSysBoundCertificate(leaf.Thumbprint, leaf.CertificateSha256.ToLowerInvariant(), leaf.NotAfter, names);
            // Clearing Refused is what lets ApplyReceivers restart workflows stopped for this
            // endpoint.
            state.Refused = false;
            state.AdoptThumbprint = null;
        });
        Report(endpoint, "Bound", $"Bound {leaf.Thumbprint}, valid until {leaf.NotAfter:yyyy-MM-dd} ({receipt.Outcome}).", false);
    }

    /// <summary>Withdraws every binding whose certificate may no longer be presented (revoked or from a replaced authority).</summary>
    internal async Task WithdrawAsync(string reason, CancellationToken cancellation)
    {
        InstallationCertificateAuthority issuer = authority();
        // Iterates one loaded copy of the state file. Each Change below reloads and writes the
        // file on its own.
        foreach (var (endpoint, state) in Load())
        {
            if (state.PolicyId is not { } policy || state.Bound is not { } bound) continue;
            // A bound certificate is kept only if the current authority issued it and has not
            // revoked it. Every other bound endpoint loses eligibility.
            if (issuer.IssuedCertificates.Any(record => record.CertificateSha256 == bound.CertificateSha256 && record.RevokedUtc is null)) continue;
            HttpSysHelperResult result = await helper.WithdrawEligibilityAsync(policy, Guid.NewGuid(), cancellation).ConfigureAwait(false);
            Change(endpoint, current => current.Refused = true);
            // Passing refused true makes the report and the stored state agree, even though Change
            // above already set it.
            Report(endpoint, "Withdrawn", $"Its certificate {bound.Thumbprint} was withdrawn ({reason}): {result.Message}", false, refused: true);
        }
    }

    /// <summary>
    /// Overwrites stage, detail and administrator need. Refused changes only when a value is given;
    /// null leaves it as stored.
    /// </summary>
    private void Report(string endpoint, string stage, string detail, bool needsAdministrator, bool? refused = null)
        => Change(endpoint, state => { state.Stage = stage; state.Detail = detail; state.NeedsAdministrator = needsAdministrator; if (refused is { } value) state.Refused = value; });

    private EndpointState Snapshot(string endpoint)
    {
        // An endpoint absent from the file comes back as a new default state that is not saved.
        lock (gate) return Load().TryGetValue(endpoint, out EndpointState? state) ? state : new EndpointState();
    }

    private void Change(string endpoint, Action<EndpointState> change)
    {
        lock (gate)
        {
            Dictionary<string, EndpointState> all = Load();
            // A missing endpoint is created, so every Report or Change leaves an entry in the
            // file.
            if (!all.TryGetValue(endpoint, out EndpointState? state)) all[endpoint] = state = new EndpointState();
            change(state);
            // The whole dictionary is rewritten after each change, while still under the lock.
            files.WriteJson(FileName, all);
        }
    }

    /// <summary>
    /// A missing or empty file starts as an empty dictionary that ignores case.
    /// </summary>
    private Dictionary<string, EndpointState> Load() => files.ReadJson<Dictionary<string, EndpointState>>(FileName) ?? new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Keeps the receivers on managed bindings in step with their bindings: refused bindings stop their receivers.</summary>
internal sealed class HttpSysListenerScopes(HttpSysBindingLifecycle lifecycle, IHttpSysWorkflowControl control)
{
    /// <summary>
    /// Only workflows that this class itself stopped are restarted, so a receiver stopped for other
    /// reasons is never started here.
    /// </summary>
    private readonly HashSet<Guid> stopped = [];

    internal HttpSysBindingLifecycle Lifecycle { get; } = lifecycle;

    internal IReadOnlyList<HttpSysBindingReport> Reports => Lifecycle.Reports;

    /// <summary>Reconciles the bindings; returns the failure when they could not be checked (refused receivers are stopped either way).</summary>
    internal async Task<Exception?> RefreshAsync(Func<IReadOnlyList<HttpSysRegistration>> registrations, CancellationToken cancellation)
    {
        try
        {
            await Lifecycle.ReconcileAsync(registrations(), cancellation).ConfigureAwait(false);
            ApplyReceivers();
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            control.Log(HttpSysLogLevel.Error, "The HTTP.sys certificate bindings could not be checked.", exception);
            ApplyReceivers();
            return exception;
        }
    }

    internal async Task WithdrawNowAsync(string reason, Func<IReadOnlyList<HttpSysRegistration>> registrations, CancellationToken cancellation)
    {
        // Withdrawal runs first so the refresh sees the refused flags and stops the affected
        // receivers at once.
        await Lifecycle.WithdrawAsync(reason, cancellation).ConfigureAwait(false);
        await RefreshAsync(registrations, cancellation).ConfigureAwait(false);
    }

    /// <summary>Stops every receiver on a managed binding (certificate management is gone).</summary>
    internal void StopManagedReceivers()
    {
        // Each workflow is stopped once, even when it listens on several endpoints.
        foreach (Guid workflow in Reports.SelectMany(report => report.Workflows).Distinct()) Stop(workflow, "certificate management is not available");
    }

    /// <summary>
    /// A refused report stops its workflows. A bound, unrefused report restarts only workflows in
    /// stopped; Remove returns true just for those, so each restart happens once.
    /// </summary>
    private void ApplyReceivers()
    {
        foreach (HttpSysBindingReport report in Reports)
            foreach (Guid workflow in report.Workflows)
                if (report.Refused) Stop(workflow, report.Detail);
                else if (report.Bound != null && stopped.Remove(workflow))
                {
                    control.Start(workflow);
                    control.Log(HttpSysLogLevel.Info, $"Workflow {workflow} started again: the HTTP.sys binding {report.EndpointPrefix} presents a current certificate.");
                }
    }

    private void Stop(Guid workflow, string reason)
    {
        // A workflow that is already stopped is neither stopped again nor recorded, so it will not
        // be started by ApplyReceivers later.
        if (!control.IsRunning(workflow)) return;
        control.Stop(workflow);
        stopped.Add(workflow);
        control.Log(HttpSysLogLevel.Warn, $"Workflow {workflow} was stopped: its HTTP.sys binding's certificate is refused ({reason}).");
    }
}
