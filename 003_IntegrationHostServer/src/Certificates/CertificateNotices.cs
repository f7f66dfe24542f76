/*
 * Turns what a certificate check observed into conditions (one code per concern, per workflow
 * or for the server), and conditions into host notices. The planner remembers what it published
 * (notices.json): a new or changed condition is shown, a condition that went away is removed, and
 * a notice an administrator dismissed stays dismissed until its condition changes.
 */
using System.Security.Cryptography.X509Certificates;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Certificates.Lifecycle.Monitoring;
using IntegrationHost.Certificates.Lifecycle.Roles;
using IntegrationHost.Certificates.Lifecycle.Storage;

namespace IntegrationHost.Certificates.Lifecycle.Monitoring
{
    /// <summary>One thing an administrator should know, for a workflow or (empty id) for the server.</summary>
    internal sealed class CertificateCondition(string code, Guid workflowId, bool critical, int severity, string text)
    {
        /// <summary>
        /// Together with WorkflowId this forms the notice key. The planner treats two conditions
        /// with the same Code and WorkflowId as one notice.
        /// </summary>
        public string Code { get; } = code;
        public Guid WorkflowId { get; } = workflowId;
        public bool Critical { get; } = critical;
        /// <summary>
        /// Every condition built by Server carries 1. Expiry conditions carry the step from
        /// CertificateExpiryPolicy.Step, 1 to 4. Plan uses it only to choose among conditions that
        /// share a key.
        /// </summary>
        public int Severity { get; } = severity;
        public string Text { get; } = text;
    }

    /// <summary>
    /// ManagedRenewalDue becomes true at whichever moment comes first. For a 365-day certificate
    /// two thirds pass at about day 243, well before day 335 (30 days left), so renewal is due from
    /// day 243. For a 45-day certificate day 15 (30 days left) comes before day 30, so renewal is
    /// due from day 15.
    /// </summary>
    internal static class CertificateExpiryPolicy
    {
        /// <summary>0 with more than 30 days left, then 1 (30 days), 2 (14 days), 3 (7 days) and 4 once expired.</summary>
        internal static int Step(DateTimeOffset notAfter, DateTimeOffset now)
        {
            // This is negative once notAfter has passed, which the first test maps to 4.
            TimeSpan left = notAfter - now;
            // Each bound is inclusive: exactly 7 days left gives 3, 10 days gives 2, and 31 days
            // gives 0.
            return left <= TimeSpan.Zero ? 4 : left <= TimeSpan.FromDays(7) ? 3 : left <= TimeSpan.FromDays(14) ? 2 : left <= TimeSpan.FromDays(30) ? 1 : 0;
        }

        /// <summary>A managed certificate is renewed once two thirds of its lifetime have passed, or 30 days before it expires.</summary>
        internal static bool ManagedRenewalDue(DateTimeOffset notBefore, DateTimeOffset notAfter, DateTimeOffset now)
            => now >= notBefore + (notAfter - notBefore) * 2 / 3 || notAfter - now <= TimeSpan.FromDays(30);
    }
}

namespace IntegrationHost.Certificates
{
    /// <summary>
    /// Describes one role at check time. Certificate is null when the certificate could not be
    /// loaded, and VerificationProblem then holds the reason shown.
    /// </summary>
    internal sealed record RoleObservation(ServerCertificateRole Role, RoleSelection Selection, X509Certificate2? Certificate, string? VerificationProblem,
        IReadOnlyList<LiveVerification> LiveVerification, string? RenewalError, ActivationJournal? NewestActivation, IReadOnlyList<string> Unreadable, IReadOnlyList<string> Unverified);

    internal sealed record HostCertificateObservation(DateTimeOffset Now, string? InitializationError, IReadOnlyList<RoleObservation> Roles,
        DateTimeOffset? IssuerExpires, CrlPublicationStatus? Crl, string? StateProblem);

    internal static class HostCertificateConditions
    {
        /// <summary>
        /// Yields conditions lazily in a fixed order: server-wide problems first, then per role at
        /// most one certificate condition and at most one activation condition, then the authority
        /// and revocation-list conditions.
        /// </summary>
        internal static IEnumerable<CertificateCondition> Assess(HostCertificateObservation observation)
        {
            DateTimeOffset now = observation.Now;
            if (observation.InitializationError is { } failed) yield return Server("Certificate:Initialization", true, "Certificate management is not running: " + failed);
            if (observation.StateProblem is { } state) yield return Server("Certificate:State", true, state);
            foreach (RoleObservation role in observation.Roles)
            {
                // The missing, unreadable and expiry branches share this code. A role therefore
                // has a single such notice, whose text and criticality change as the role moves
                // between those states.
                string code = "Certificate:Role:" + role.Role;
                // For a managed certificate, an approaching expiry is reported only when its
                // renewal has failed.
                bool managed = role.Selection.Source == ServerCertificateSource.ManagedInstallation;
                // The first matching branch wins: no certificate, then unreadable problems, then
                // an expiry step above 0 when the certificate is unmanaged or its renewal failed,
                // then a bare renewal failure. A managed certificate with 20 days left and no
                // RenewalError yields nothing here. The expiry condition is critical from step 3,
                // that is, with 7 days or less left.
                if (role.Certificate is null)
                    yield return Server(code, true, $"The {role.Role} certificate cannot be used: {role.VerificationProblem ?? "it could not be loaded"}" +
                        (role.RenewalError is { } reissue ? " Issuing a replacement failed: " + reissue : ""));
                else if (role.Unreadable.Count > 0)
                    yield return Server(code, true, $"The {role.Role} certificate {role.Certificate.Subject} cannot be used: " + string.Join(" ", role.Unreadable));
                else if (CertificateExpiryPolicy.Step(new DateTimeOffset(role.Certificate.NotAfter.ToUniversalTime()), now) is > 0 and var step && (!managed || role.RenewalError != null))
                    yield return new CertificateCondition(code, Guid.Empty, step >= 3, step,
                        $"The {role.Role} certificate {role.Certificate.Subject} expires on {role.Certificate.NotAfter.ToUniversalTime():yyyy-MM-dd}. " +
                        (managed ? "Its automatic renewal failed: " + role.RenewalError : "Import or select its renewal in Certificates before then."));
                else if (role.RenewalError is { } renewal)
                    yield return Server("Certificate:Renewal:" + role.Role, false, $"Renewing the managed {role.Role} certificate failed; it is retried hourly: {renewal}");
                // This is independent of the branches above. A pending restart or a rollback of
                // the newest activation is reported in place of listeners that still present
                // another certificate.
                if (role.NewestActivation is { Phase: ActivationPhase.RestartRequired } waiting)
                    yield return Server("Certificate:Activation:" + role.Role, false, $"The {role.Role} certificate change is not presented everywhere yet: {waiting.Detail}");
                else if (role.NewestActivation is { Phase: ActivationPhase.RolledBack } rolledBack)
                    yield return Server("Certificate:Activation:" + role.Role, true, $"The {role.Role} certificate change was rolled back: {rolledBack.Detail}");
                else if (role.LiveVerification.Where(result => !result.Matched).ToArray() is { Length: > 0 } stale)
                    yield return Server("Certificate:Activation:" + role.Role, false, $"The {role.Role} certificate is not what " +
                        string.Join(", ", stale.Select(result => result.Listener.Description + (result.Problem is { } problem ? " (" + problem + ")" : ""))) + " presents.");
            }
            // Uses the same steps as role certificates. With 40 days left the step is 0 and no
            // condition is raised.
            if (observation.IssuerExpires is { } expires && CertificateExpiryPolicy.Step(expires, now) is > 0 and var authorityStep)
                yield return new CertificateCondition("Certificate:Authority", Guid.Empty, authorityStep >= 3, authorityStep,
                    $"The installation certificate authority expires on {expires:yyyy-MM-dd}. Replace it in Certificates and have clients trust the new root before then.");
            if (observation.Crl is { } crl)
            {
                // Marked critical because, as its own text says, clients keep accepting the
                // missing revoked certificates.
                if (crl.MissingRevocations.Count > 0)
                    yield return Server("Certificate:CrlMissing", true, $"{crl.MissingRevocations.Count} revocation(s) are not in the signed revocation list yet; clients keep accepting those certificates until they are.");
                if (crl.Problem is { } problem) yield return Server("Certificate:CrlStatus", true, problem);
            }
        }

        /// <summary>
        /// Server-wide conditions use the empty workflow id and severity 1.
        /// </summary>
        private static CertificateCondition Server(string code, bool critical, string text) => new(code, Guid.Empty, critical, 1, text);
    }

    /// <summary>
    /// As a record struct, equal Code and WorkflowId compare equal. The grouping, dictionary and
    /// set in Plan rely on this.
    /// </summary>
    internal readonly record struct CertificateNoticeKey(string Code, Guid WorkflowId);

    /// <summary>The notices to show (added or replaced) and the ones to take down.</summary>
    internal sealed record CertificateNoticePlan(IReadOnlyList<CertificateCondition> Publish, IReadOnlyList<CertificateNoticeKey> Remove);

    /// <summary>What was last published, so dismissed notices stay dismissed until their condition changes.</summary>
    internal sealed class CertificateNoticeMemory
    {
        private const string FileName = "notices.json";

        /// <summary>
        /// Settable so JSON deserialisation can fill it. Plan overwrites it with the current
        /// conditions.
        /// </summary>
        public List<CertificateCondition> Published { get; set; } = [];

        /// <summary>
        /// A missing file gives an empty memory, so the first run publishes every current
        /// condition.
        /// </summary>
        internal static CertificateNoticeMemory Load(ICertificateStateFiles files) => files.ReadJson<CertificateNoticeMemory>(FileName) ?? new();

        internal void Save(ICertificateStateFiles files) => files.WriteJson(FileName, this);
    }

    internal static class CertificateNoticePlanner
    {
        /// <summary>
        /// A condition is published when its key is not in memory or its text or criticality differ
        /// from the remembered one. A change of severity alone does not republish. A dismissed
        /// notice is missing from shown but still in memory, so it stays down while it is
        /// unchanged. Memory is changed in place, and the caller must save it.
        /// </summary>
        internal static CertificateNoticePlan Plan(IReadOnlyList<CertificateCondition> conditions, IReadOnlyCollection<CertificateNoticeKey> shown, CertificateNoticeMemory memory)
        {
            // Keeps one condition per key: critical before non-critical, then the highest
            // severity. Of (non-critical, 4) and (critical, 1), the critical one is kept.
            CertificateCondition[] current = [.. conditions.GroupBy(condition => new CertificateNoticeKey(condition.Code, condition.WorkflowId))
                .Select(group => group.OrderByDescending(condition => condition.Critical).ThenByDescending(condition => condition.Severity).First())];
            // Taking the first entry per key keeps a memory file with duplicate keys from breaking
            // ToDictionary.
            var before = memory.Published.GroupBy(condition => new CertificateNoticeKey(condition.Code, condition.WorkflowId)).ToDictionary(group => group.Key, group => group.First());
            var keys = current.Select(condition => new CertificateNoticeKey(condition.Code, condition.WorkflowId)).ToHashSet();
            // Example: memory holds A with text T, and current holds A with text T plus B. Only B
            // is published, and A stays as it is, whether shown or dismissed.
            CertificateCondition[] publish = [.. current.Where(condition =>
                !before.TryGetValue(new CertificateNoticeKey(condition.Code, condition.WorkflowId), out CertificateCondition? earlier)
                || earlier.Text != condition.Text || earlier.Critical != condition.Critical)];
            memory.Published = [.. current];
            // Removal depends on shown, not on memory. A notice on screen whose condition has gone
            // is taken down even if memory never held it. With shown holding A and C and current
            // holding A and B, the plan removes C.
            return new CertificateNoticePlan(publish, [.. shown.Where(key => !keys.Contains(key))]);
        }
    }
}
