/*
 * Outbound TLS trust. An endpoint is a transport with a host and port; administrators approve,
 * for one exact endpoint, either the authority that issues its certificate or a pin of its
 * self-signed certificate. The evaluator built from those approvals decides every outbound
 * handshake: approved endpoints by their approval, this host's own endpoints by the installation
 * authority, everything else by the operating system's trust. Decisions are observed per
 * workflow, idle endpoints are probed with a handshake that sends nothing, and the imported
 * client certificates' issuing authorities are cached where outbound requests find them.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Certificates.Lifecycle.Monitoring;
using IntegrationHost.Certificates.Lifecycle.Outbound;
using IntegrationHost.Certificates.Lifecycle.Storage;
using IntegrationHost.Certificates.Trust;

namespace IntegrationHost.Certificates.Trust
{
    internal enum TlsTransport
    {
        HttpsClient,
        WebService,
        Mllp,
        Smtp
    }

    internal enum TlsEndpointTrustMode
    {
        ApprovedAuthority,
        ApprovedPin
    }

    internal enum TlsPinKind
    {
        /// <summary>SHA-256 of the whole certificate.</summary>
        CertificateSha256
    }

    internal enum TlsRevocationRequirement
    {
        None,
        /// <summary>Checked online; a list that cannot be fetched does not refuse the connection.</summary>
        BestEffort,
        /// <summary>Checked online; no current revocation status refuses the connection.</summary>
        Required
    }

    /// <summary>One outbound destination: transport, host (lower case) and port.</summary>
    internal sealed record TlsEndpoint(TlsTransport Transport, string Host, int Port)
    {
        internal string ScopeKey => $"{Transport}://{Host}:{Port}";

        internal static TlsEndpoint Create(TlsTransport transport, string host, int port)
            => TryCreate(transport, host, port, out TlsEndpoint endpoint, out string problem) ? endpoint : throw new ArgumentException(problem);

        internal static bool TryCreate(TlsTransport transport, string? host, int port, out TlsEndpoint endpoint, out string problem)
        {
            endpoint = null!;
            // Normalises the host before it is checked: surrounding spaces, IPv6 brackets and a
            // trailing dot are removed, and the result is lower-cased. For example, " [::1] "
            // becomes "::1" and "Example.COM." becomes "example.com". A null or blank host becomes
            // "", and Uri.CheckHostName reports "" as Unknown, so such a host is refused.
            host = host?.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant() ?? "";
            // An empty problem string means every check passed. The checks run in order
            // (transport, host, port), so only the first failure is reported.
            problem = !Enum.IsDefined(transport) ? "Unknown transport." : Uri.CheckHostName(host) == UriHostNameType.Unknown ? $"'{host}' is not a host name or address."
                : port is < 1 or > 65535 ? "The port must be between 1 and 65535." : "";
            if (problem.Length > 0) return false;
            endpoint = new TlsEndpoint(transport, host, port);
            return true;
        }

        /// <summary>
        /// Only https URIs are accepted. IdnHost gives the punycode form of an international name.
        /// Uri.Port is 443 when the address names no port.
        /// </summary>
        internal static bool TryFromHttpsUri(Uri uri, out TlsEndpoint endpoint, out string problem)
        {
            if (uri.Scheme != Uri.UriSchemeHttps) { endpoint = null!; problem = "It is not an https address."; return false; }
            // Reuses TryCreate so that a URI and an administrator's approval for the same server
            // produce the same ScopeKey.
            return TryCreate(TlsTransport.HttpsClient, uri.IdnHost, uri.Port, out endpoint, out problem);
        }
    }

    /// <summary>
    /// One handshake's outcome. CertificateSha256 and CertificateNotAfterUtc feed change detection
    /// and expiry warnings in OutboundObservationTracker.
    /// </summary>
    internal sealed record TlsTrustDecision(TlsEndpoint Endpoint, bool Trusted, string Reason, string? CertificateSha256, DateTimeOffset? CertificateNotAfterUtc, DateTimeOffset EvaluatedAtUtc);

    /// <summary>Decides whether an outbound handshake's certificate is trusted for its endpoint.</summary>
    internal sealed class TlsTrustEvaluator
    {
        /// <summary>
        /// When set, every evaluation is refused with this text before any approval is consulted.
        /// </summary>
        private readonly string? unavailable;
        /// <summary>
        /// Approvals keyed by ScopeKey, each with its authority certificates already decoded by
        /// OutboundTrustStore.BuildEvaluator.
        /// </summary>
        private readonly IReadOnlyDictionary<string, (ApprovedEndpointTrust Approval, X509Certificate2[] Authorities)> approvals;
        /// <summary>
        /// ScopeKeys of this host's own endpoints; these are only checked against anchor.
        /// </summary>
        private readonly IReadOnlySet<string> local;
        private readonly X509Certificate2? anchor;

        internal TlsTrustEvaluator(IReadOnlyDictionary<string, (ApprovedEndpointTrust, X509Certificate2[])> approvals, IReadOnlySet<string> local, X509Certificate2? anchor, string? unavailable = null)
        {
            this.approvals = approvals;
            this.local = local;
            this.anchor = anchor;
            this.unavailable = unavailable;
        }

        /// <summary>The operating system's trust only.</summary>
        internal static TlsTrustEvaluator Platform { get; } = new(new Dictionary<string, (ApprovedEndpointTrust, X509Certificate2[])>(), new HashSet<string>(), null);

        /// <summary>Refuses every connection, naming why.</summary>
        internal static TlsTrustEvaluator Unavailable(string reason) => new(new Dictionary<string, (ApprovedEndpointTrust, X509Certificate2[])>(), new HashSet<string>(), null, reason);

        /// <summary>
        /// Decision order: the unavailable refusal comes first, then an approval for the exact
        /// endpoint, then the installation anchor for local endpoints, then the operating system's
        /// verdict in errors. An approved endpoint never reaches the last two steps. A local
        /// endpoint whose chain to the anchor fails still falls through to the operating system's
        /// verdict.
        /// </summary>
        internal TlsTrustDecision Evaluate(TlsEndpoint endpoint, X509Certificate2 certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            string hash = CertificateNames.Sha256(certificate.RawData);
            // Every decision carries the same hash and timestamp, and the certificate's expiry
            // converted to UTC.
            TlsTrustDecision Decide(bool trusted, string reason) => new(endpoint, trusted, reason, hash, new DateTimeOffset(certificate.NotAfter.ToUniversalTime()), now);
            if (unavailable != null) return Decide(false, "outbound TLS is refused because " + unavailable + ".");
            bool nameMatches = !errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch);
            if (approvals.TryGetValue(endpoint.ScopeKey, out var approved))
            {
                // Pin mode ignores errors entirely, including a name mismatch or an untrusted
                // chain. Only a case-insensitive SHA-256 match and an unexpired certificate make
                // the connection trusted.
                if (approved.Approval.Mode == TlsEndpointTrustMode.ApprovedPin)
                    return approved.Approval.Pins.Any(pin => string.Equals(pin.Sha256, hash, StringComparison.OrdinalIgnoreCase))
                        ? certificate.NotAfter > now.LocalDateTime ? Decide(true, "matches the approved certificate") : Decide(false, "the approved certificate has expired")
                        : Decide(false, "it presented a certificate other than the approved one (SHA-256 " + hash + ")");
                if (!nameMatches) return Decide(false, "the certificate does not name " + endpoint.Host);
                // The platform's own verdict is accepted only when the administrator allowed
                // platform roots, the handshake had no errors at all, and revocation is not
                // Required. Required always forces a chain built against the approved authorities
                // with an online revocation check.
                if (approved.Approval.AllowPlatformRoots && errors == SslPolicyErrors.None && approved.Approval.Revocation != TlsRevocationRequirement.Required)
                    return Decide(true, "trusted by the operating system");
                // Reached when platform roots are not allowed or gave errors. The certificate must
                // then chain to one of the approved authorities.
                string? problem = BuildChain(certificate, chain, approved.Authorities, approved.Approval.Revocation);
                return problem is null ? Decide(true, "issued by an approved authority") : Decide(false, problem);
            }
            // The anchor is consulted only for endpoints listed as local. Platform and Unavailable
            // pass a null anchor, so they skip this step.
            if (anchor != null && local.Contains(endpoint.ScopeKey))
            {
                if (!nameMatches) return Decide(false, "the certificate does not name " + endpoint.Host);
                string? problem = BuildChain(certificate, chain, [anchor], TlsRevocationRequirement.None);
                if (problem is null) return Decide(true, "issued by this installation's authority");
            }
            // Name mismatch is reported before a missing certificate, and both before chain
            // errors. When several flags are set, only the first of these is named.
            return errors == SslPolicyErrors.None ? Decide(true, "trusted by the operating system")
                : Decide(false, errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch) ? "the certificate does not name " + endpoint.Host
                    : errors.HasFlag(SslPolicyErrors.RemoteCertificateNotAvailable) ? "the server presented no certificate"
                    : "the certificate is not trusted by this computer: " + ChainText(chain));
        }

        /// <summary>
        /// Builds a fresh chain in which only the given roots are trust anchors. Returns null on
        /// success, or the reason for failure.
        /// </summary>
        private static string? BuildChain(X509Certificate2 certificate, X509Chain? presented, X509Certificate2[] roots, TlsRevocationRequirement revocation)
        {
            using var chain = new X509Chain();
            // CustomRootTrust keeps the machine's root store out of the build, so only the
            // approved roots can anchor the chain.
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(roots);
            chain.ChainPolicy.RevocationMode = revocation == TlsRevocationRequirement.None ? X509RevocationMode.NoCheck : X509RevocationMode.Online;
            // In BestEffort mode an unknown revocation status for the end certificate or an
            // authority is ignored. A certificate actually reported as revoked still fails the
            // build.
            if (revocation == TlsRevocationRequirement.BestEffort) chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreEndRevocationUnknown;
            // The certificates the server sent are offered as intermediates, so the build can
            // reach an approved root that the server itself did not send.
            if (presented != null) foreach (X509ChainElement element in presented.ChainElements) chain.ChainPolicy.ExtraStore.Add(element.Certificate);
            return chain.Build(certificate) ? null : "the certificate does not chain to the approved authority: " + ChainText(chain);
        }

        /// <summary>
        /// Joins the distinct non-empty chain status texts with spaces; a null chain gives "no
        /// chain".
        /// </summary>
        private static string ChainText(X509Chain? chain)
            => chain is null ? "no chain" : string.Join(" ", chain.ChainStatus.Select(status => status.StatusInformation.Trim()).Where(text => text.Length > 0).Distinct());
    }
}

namespace IntegrationHost.Certificates.Lifecycle.Outbound
{
    internal sealed class ApprovedPin
    {
        /// <summary>
        /// Only CertificateSha256 exists; Evaluate compares the Sha256 text whatever the kind is.
        /// </summary>
        public TlsPinKind Kind { get; set; }
        public string Sha256 { get; set; } = "";
    }

    /// <summary>An administrator's approval of the certificate of one exact outbound endpoint.</summary>
    internal sealed class ApprovedEndpointTrust
    {
        public TlsTransport Transport { get; set; }
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public TlsEndpointTrustMode Mode { get; set; }
        /// <summary>
        /// Lets an authority-mode approval also accept certificates the operating system trusts
        /// without errors; see Evaluate.
        /// </summary>
        public bool AllowPlatformRoots { get; set; }
        /// <summary>Base64 DER of the approved authorities.</summary>
        public List<string> Authorities { get; set; } = [];
        public List<ApprovedPin> Pins { get; set; } = [];
        public TlsRevocationRequirement Revocation { get; set; }
        public string ApprovedBy { get; set; } = "";
        public DateTimeOffset ApprovedUtc { get; set; }
    }

    /// <summary>The approvals, kept in outbound-trust.json.</summary>
    internal sealed class OutboundTrustStore(ICertificateStateFiles files)
    {
        private const string FileName = "outbound-trust.json";
        private readonly object gate = new();

        internal IReadOnlyList<ApprovedEndpointTrust> Approved
        {
            // Re-reads the file on every access; a missing file gives an empty list. The lock is
            // re-entrant, so Approve and Remove can read this while they already hold gate.
            get { lock (gate) return files.ReadJson<List<ApprovedEndpointTrust>>(FileName) ?? []; }
        }

        /// <summary>Stores the approval, replacing an earlier one for the same endpoint.</summary>
        internal void Approve(ApprovedEndpointTrust trust)
        {
            // Validating through TlsEndpoint means a stored host is always normalised; the next
            // lines also require the approval to name at least one pin or authority for its mode.
            if (!TlsEndpoint.TryCreate(trust.Transport, trust.Host, trust.Port, out TlsEndpoint endpoint, out string problem)) throw new ArgumentException(problem);
            if (trust.Mode == TlsEndpointTrustMode.ApprovedPin ? trust.Pins.Count == 0 : trust.Authorities.Count == 0)
                throw new ArgumentException("The approval names no certificate.");
            trust.Host = endpoint.Host;
            lock (gate)
            {
                // Drops any earlier approval with the same ScopeKey and appends the new one, so an
                // endpoint has at most one approval written by this method. Stored entries whose
                // endpoint no longer validates get a null key and are kept.
                List<ApprovedEndpointTrust> all = [.. Approved.Where(existing => EndpointOf(existing)?.ScopeKey != endpoint.ScopeKey), trust];
                files.WriteJson(FileName, all);
            }
        }

        internal bool Remove(TlsEndpoint endpoint)
        {
            lock (gate)
            {
                List<ApprovedEndpointTrust> all = [.. Approved];
                // Nothing is written when no approval matched, and false is returned.
                if (all.RemoveAll(existing => EndpointOf(existing)?.ScopeKey == endpoint.ScopeKey) == 0) return false;
                files.WriteJson(FileName, all);
                return true;
            }
        }

        /// <summary>
        /// The evaluator for the approvals, with <paramref name="anchor"/> trusted for this host's own endpoints.
        /// <paramref name="unusable"/> names approvals that could not be read.
        /// </summary>
        internal TlsTrustEvaluator BuildEvaluator(X509Certificate2 anchor, IEnumerable<TlsEndpoint> localDestinations, out string? unusable)
        {
            // An approval that cannot be decoded is skipped and described in unusable, so the rest
            // of the approvals still take effect.
            var problems = new List<string>();
            var approvals = new Dictionary<string, (ApprovedEndpointTrust, X509Certificate2[])>(StringComparer.Ordinal);
            foreach (ApprovedEndpointTrust approval in Approved)
            {
                try
                {
                    TlsEndpoint endpoint = EndpointOf(approval) ?? throw new FormatException("its address is not valid");
                    // Indexer assignment means that if the file holds two approvals for one
                    // ScopeKey, the later one wins.
                    approvals[endpoint.ScopeKey] = (approval, [.. approval.Authorities.Select(der => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der)))]);
                }
                catch (Exception exception) when (exception is FormatException or System.Security.Cryptography.CryptographicException)
                {
                    problems.Add($"The approval for {approval.Transport}://{approval.Host}:{approval.Port} cannot be read ({exception.Message}).");
                }
            }
            unusable = problems.Count == 0 ? null : string.Join(" ", problems);
            // Note that unusable is only reported through the out parameter and is not passed to
            // the evaluator as an unavailable reason.
            return new TlsTrustEvaluator(approvals, localDestinations.Select(endpoint => endpoint.ScopeKey).ToHashSet(StringComparer.Ordinal), anchor);
        }

        private static TlsEndpoint? EndpointOf(ApprovedEndpointTrust approval)
            => TlsEndpoint.TryCreate(approval.Transport, approval.Host, approval.Port, out TlsEndpoint endpoint, out _) ? endpoint : null;
    }

    /// <summary>The newest trust decision per endpoint and workflow.</summary>
    internal sealed class OutboundObservationTracker(int capacity)
    {
        internal const string ConditionPrefix = "Certificate:Outbound:";
        /// <summary>
        /// Latest decision per (ScopeKey, workflow), with order tracking least-recently recorded
        /// first so the oldest pair is evicted once capacity is exceeded.
        /// </summary>
        private readonly Dictionary<(string Scope, Guid WorkflowId), TlsTrustDecision> latest = [];
        private readonly LinkedList<(string Scope, Guid WorkflowId)> order = new();

        /// <summary>Called when an endpoint's outcome changes.</summary>
        internal Action? Changed { get; set; }

        internal void Record(TlsTrustDecision decision, Guid workflowId)
        {
            var key = (decision.Endpoint.ScopeKey, workflowId);
            bool changed;
            lock (latest)
            {
                // A change is a new pair, a flip between trusted and refused, or a different
                // certificate hash. Re-recording the same outcome only refreshes the timestamp and
                // order.
                changed = !latest.TryGetValue(key, out TlsTrustDecision? previous) || previous.Trusted != decision.Trusted || previous.CertificateSha256 != decision.CertificateSha256;
                latest[key] = decision;
                // Moves the pair to the newest end. LinkedList.Remove by value is a linear search.
                order.Remove(key);
                order.AddLast(key);
                // For example, with capacity 2 and pairs A then B recorded, recording C evicts A.
                // A capacity of 0 or less keeps nothing.
                while (order.Count > capacity)
                {
                    latest.Remove(order.First!.Value);
                    order.RemoveFirst();
                }
            }
            // Invoked outside the lock, so a handler may call Snapshot without deadlocking.
            if (changed) Changed?.Invoke();
        }

        internal IReadOnlyList<(string Scope, Guid WorkflowId, TlsTrustDecision Decision)> Snapshot()
        {
            lock (latest) return [.. latest.Select(entry => (entry.Key.Scope, entry.Key.WorkflowId, entry.Value))];
        }

        /// <summary>Refusals of the last week, and trusted servers whose certificate expires within two weeks.</summary>
        internal IEnumerable<CertificateCondition> Assess(DateTimeOffset now)
        {
            // Decisions older than seven days raise nothing, even if they were refusals.
            foreach (var (scope, workflowId, decision) in Snapshot().Where(item => now - item.Decision.EvaluatedAtUtc < TimeSpan.FromDays(7)))
            {
                // Refusals pass true and expiry warnings false as the third argument of
                // CertificateCondition. Each pair yields at most one condition.
                if (!decision.Trusted)
                    yield return new CertificateCondition(ConditionPrefix + scope, workflowId, true, 1,
                        $"Outbound TLS to {scope} was refused: {decision.Reason}. If that server uses a private or self-signed certificate, approve its root or certificate for this address in Certificates.");
                else if (decision.CertificateNotAfterUtc is { } expires && CertificateExpiryPolicy.Step(expires, now) >= 2)
                    yield return new CertificateCondition(ConditionPrefix + scope, workflowId, false, 1,
                        $"The server {scope} presents a certificate that expires on {expires:yyyy-MM-dd}; connections are refused after that unless its owner renews it.");
            }
        }
    }

    internal enum OutboundProbeOutcome
    {
        Trusted,
        Refused,
        Unreachable
    }

    internal sealed record OutboundProbeTarget(TlsEndpoint Endpoint, Guid WorkflowId);

    internal sealed record OutboundProbeResult(TlsEndpoint Endpoint, OutboundProbeOutcome Outcome, DateTimeOffset CheckedUtc, string? Problem);

    /// <summary>
    /// Checks the certificates of endpoints that no connection has used lately, with a handshake that sends no data.
    /// </summary>
    internal sealed class OutboundIdleProbe(TimeProvider? time, Func<TlsEndpoint, CancellationToken, Task<(X509Certificate2 Certificate, X509Chain Chain, SslPolicyErrors Errors)>>? handshake,
        TimeSpan? interval, int parallelism, int perPass)
    {
        /// <summary>
        /// An injectable clock lets the interval checks be driven without real time; the default
        /// interval is six hours.
        /// </summary>
        private readonly TimeProvider clock = time ?? TimeProvider.System;
        private readonly TimeSpan every = interval ?? TimeSpan.FromHours(6);
        /// <summary>
        /// Latest probe result per ScopeKey, shared across workflows.
        /// </summary>
        private readonly Dictionary<string, OutboundProbeResult> results = new(StringComparer.Ordinal);

        internal IReadOnlyList<OutboundProbeResult> Results
        {
            get { lock (results) return [.. results.Values]; }
        }

        /// <summary>
        /// Probes each scope at most once per pass, and only when neither a real connection nor an
        /// earlier probe has touched it within the interval. For example, with a 6-hour interval, a
        /// scope seen 2 hours ago is skipped and one probed 7 hours ago is due. At most perPass
        /// scopes are taken, in target order.
        /// </summary>
        internal async Task ProbeDueAsync(IReadOnlyList<OutboundProbeTarget> targets, OutboundObservationTracker tracker, Func<TlsTrustEvaluator> evaluator, CancellationToken cancellation)
        {
            DateTimeOffset now = clock.GetUtcNow();
            // Newest evaluation time per scope across all workflows, so activity from any workflow
            // counts as seen.
            var seen = tracker.Snapshot().GroupBy(item => item.Scope).ToDictionary(group => group.Key, group => group.Max(item => item.Decision.EvaluatedAtUtc));
            var due = targets.GroupBy(target => target.Endpoint.ScopeKey)
                .Where(group => !(seen.TryGetValue(group.Key, out DateTimeOffset last) && now - last < every))
                .Where(group => { lock (results) return !results.TryGetValue(group.Key, out OutboundProbeResult? probed) || now - probed.CheckedUtc >= every; })
                .Take(perPass).ToArray();
            // Math.Max keeps at least one slot, so a parallelism of 0 does not block every probe.
            using var slots = new SemaphoreSlim(Math.Max(1, parallelism));
            await Task.WhenAll(due.Select(async group =>
            {
                await slots.WaitAsync(cancellation).ConfigureAwait(false);
                try
                {
                    TlsEndpoint endpoint = group.First().Endpoint;
                    OutboundProbeResult result;
                    try
                    {
                        // The injected handshake replaces HandshakeAsync when supplied. The
                        // returned certificate and chain are disposed here.
                        var (certificate, chain, errors) = await (handshake ?? HandshakeAsync)(endpoint, cancellation).ConfigureAwait(false);
                        using (certificate) using (chain)
                        {
                            // The evaluator factory is called per probe so the current approvals
                            // are used. The single decision is recorded for every distinct
                            // workflow that targets the endpoint.
                            TlsTrustDecision decision = evaluator().Evaluate(endpoint, certificate, chain, errors);
                            foreach (Guid workflowId in group.Select(target => target.WorkflowId).Distinct()) tracker.Record(decision, workflowId);
                            result = new OutboundProbeResult(endpoint, decision.Trusted ? OutboundProbeOutcome.Trusted : OutboundProbeOutcome.Refused, clock.GetUtcNow(), decision.Trusted ? null : decision.Reason);
                        }
                    }
                    catch (Exception exception) when (exception is SocketException or IOException or OperationCanceledException or System.Security.Authentication.AuthenticationException && !cancellation.IsCancellationRequested)
                    {
                        result = new OutboundProbeResult(endpoint, OutboundProbeOutcome.Unreachable, clock.GetUtcNow(), exception.Message);
                    }
                    lock (results) results[group.Key] = result;
                }
                finally { slots.Release(); }
            })).ConfigureAwait(false);
        }

        /// <summary>
        /// The 15-second limit covers both the connect and the TLS handshake. A timeout surfaces as
        /// OperationCanceledException, which ProbeDueAsync treats as unreachable while the caller's
        /// token is not cancelled.
        /// </summary>
        private static async Task<(X509Certificate2, X509Chain, SslPolicyErrors)> HandshakeAsync(TlsEndpoint endpoint, CancellationToken cancellation)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var client = new TcpClient();
            await client.ConnectAsync(endpoint.Host, endpoint.Port, timeout.Token).ConfigureAwait(false);
            X509Certificate2? presented = null;
            X509Chain? built = null;
            SslPolicyErrors errors = SslPolicyErrors.None;
            // The callback always accepts, so the handshake completes even for an untrusted server
            // and the decision is left to TlsTrustEvaluator. It copies the certificate and chain
            // into new objects from raw bytes, and those copies are what the method returns.
            using var tls = new SslStream(client.GetStream(), false, (_, certificate, chain, policyErrors) =>
            {
                presented = certificate is null ? null : X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
                built = new X509Chain();
                if (chain != null) foreach (X509ChainElement element in chain.ChainElements) built.ChainPolicy.ExtraStore.Add(X509CertificateLoader.LoadCertificate(element.Certificate.RawData));
                errors = policyErrors;
                return true;
            });
            // Only the handshake runs; no application data is written, and the stream is closed on
            // return.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = endpoint.Host }, timeout.Token).ConfigureAwait(false);
            if (presented is null) throw new IOException("The server presented no certificate.");
            // Rebuilds the chain with the server's certificates as extra store entries; the result
            // is ignored because only its status text is used later.
            built!.Build(presented);
            return (presented, built, errors);
        }

        /// <summary>
        /// Outbound notices published earlier that no current evidence replaces: the endpoint has not been seen since,
        /// and it is still configured (or its workflow could not be read). Without this a restart would drop them.
        /// </summary>
        internal static IEnumerable<CertificateCondition> CarryForward(IReadOnlyList<CertificateCondition> published, IReadOnlyList<CertificateCondition> current,
            IEnumerable<string> observedScopes, IEnumerable<string> configuredScopes, IReadOnlyList<Guid> unknownWorkflows)
        {
            // A published outbound condition (identified by ConditionPrefix) is re-emitted only
            // when all of these hold: it has no current counterpart with the same code and
            // workflow; its scope has not been observed since; and its scope is still configured,
            // or its workflow is among those that could not be read. Conditions with other
            // prefixes are never returned.
            var observed = observedScopes.ToHashSet(StringComparer.Ordinal);
            var configured = configuredScopes.ToHashSet(StringComparer.Ordinal);
            var present = current.Select(condition => (condition.Code, condition.WorkflowId)).ToHashSet();
            foreach (CertificateCondition condition in published.Where(condition => condition.Code.StartsWith(OutboundObservationTracker.ConditionPrefix, StringComparison.Ordinal)))
            {
                // The scope is recovered by cutting the prefix off the code, which works because
                // Assess builds codes as ConditionPrefix + ScopeKey.
                string scope = condition.Code[OutboundObservationTracker.ConditionPrefix.Length..];
                if (!present.Contains((condition.Code, condition.WorkflowId)) && !observed.Contains(scope)
                    && (configured.Contains(scope) || unknownWorkflows.Contains(condition.WorkflowId)))
                    yield return condition;
            }
        }
    }

    /// <summary>
    /// Keeps the issuing authorities of imported client certificates in this service account's intermediate store, where
    /// outbound HTTP, SOAP and OAuth requests find them to send with the certificate.
    /// </summary>
    internal sealed class ImportedIntermediateCache
    {
        private const string FileName = "intermediate-cache.json";
        private readonly ICertificateStateFiles files;

        private ImportedIntermediateCache(ICertificateStateFiles files) => this.files = files;

        internal static ImportedIntermediateCache ForCurrentProcess(ICertificateStateFiles files) => new(files);

        /// <summary>
        /// Starts as Unknown and becomes Available or Unavailable after each Synchronize or
        /// MarkUnavailable call.
        /// </summary>
        internal IntermediateCacheStatus Status { get; private set; } = new("Unknown", "The cache has not been written yet.");

        /// <summary>Whether the certificate is an intermediate authority a peer may not already hold.</summary>
        internal static bool IsPublicIntermediate(X509Certificate2 certificate)
            => certificate.Extensions.OfType<X509BasicConstraintsExtension>().Any(constraints => constraints.CertificateAuthority)
               && !certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);

        /// <summary>
        /// Only on Linux, and only when the account's home directory exists and no group or other
        /// write, and no other read or execute, bit is set. For example, mode 0700 passes and 0755
        /// fails on OtherRead. Otherwise nothing is written and Unavailable is returned.
        /// </summary>
        internal IntermediateCacheStatus Synchronize(X509Certificate2[] intermediates)
        {
            if (!OperatingSystem.IsLinux()) return MarkUnavailable("this platform has no per-service intermediate store the requests use.");
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home) || !Directory.Exists(home) || (File.GetUnixFileMode(home) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite | UnixFileMode.OtherRead | UnixFileMode.OtherExecute)) != 0)
                return MarkUnavailable($"the service account's profile ({(string.IsNullOrEmpty(home) ? "none" : home)}) is not private to it, so nothing is written there.");
            try
            {
                // Keyed by thumbprint without regard to case. The input must not repeat a
                // thumbprint, because ToDictionary throws on a repeated key.
                var wanted = intermediates.ToDictionary(certificate => certificate.Thumbprint, StringComparer.OrdinalIgnoreCase);
                // intermediate-cache.json lists the thumbprints this cache added earlier. Only
                // those are ever removed from the store, so authorities placed there by anything
                // else stay.
                var added = files.ReadJson<List<string>>(FileName) ?? [];
                using var store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                foreach (X509Certificate2 stale in store.Certificates.Where(certificate => added.Contains(certificate.Thumbprint) && !wanted.ContainsKey(certificate.Thumbprint)).ToArray())
                    store.Remove(stale);
                // Every wanted certificate is added, and then exactly that set is recorded as this
                // cache's own for the next call.
                foreach (X509Certificate2 certificate in wanted.Values) store.Add(certificate);
                files.WriteJson(FileName, wanted.Keys.ToList());
                // The count is worded for singular or plural, e.g. "1 issuing authority is" and "3
                // issuing authorities are".
                return Status = new IntermediateCacheStatus("Available", $"{wanted.Count} issuing authorit{(wanted.Count == 1 ? "y is" : "ies are")} available to outbound requests.");
            }
            catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or IOException)
            {
                return MarkUnavailable("the service account's intermediate store could not be written (" + exception.Message + ").");
            }
        }

        internal IntermediateCacheStatus MarkUnavailable(string detail) => Status = new IntermediateCacheStatus("Unavailable", detail);
    }
}
