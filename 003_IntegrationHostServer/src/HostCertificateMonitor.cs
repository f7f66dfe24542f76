/*
 * Runs one process-wide monitor that refreshes certificate posture on a timer or on request and
 * turns what it finds into notices. Each trigger sets a request flag and starts at most one drain
 * loop, and that loop runs RefreshAsync under a semaphore until no request is left. A refresh
 * first renews due managed certificates role by role. It then loads and assesses each selected
 * certificate and uses live handshakes to confirm activations that are waiting on a restart. Next
 * it gathers conditions from bindings, outbound probes, readiness and revocation publishing, and
 * Publish merges them with the saved notice memory. Renewal errors and retry times persist across
 * refreshes of the same monitor.
 */
using DravaZo;
using DravaZo.Security;
using IntegrationHost.Certificates;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Certificates.Lifecycle.Monitoring;
using IntegrationHost.Certificates.Lifecycle.Outbound;
using IntegrationHost.Certificates.Lifecycle.Roles;
using IntegrationHost.Certificates.Lifecycle.Storage;
using IntegrationHost.Certificates.Trust;
using System.Security.Cryptography.X509Certificates;

namespace IntegrationHost.Server;

/// <summary>Keeps verified certificate posture current and converts threshold conditions into durable notices.</summary>
internal sealed class HostCertificateMonitor : IDisposable
{
    /// <summary>
    /// Time between timer ticks; the first tick comes thirty seconds after StartHost.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Gap enforced after a failed renewal; a failure at 10:00 makes the 10:15, 10:30 and 10:45
    /// ticks skip renewal, and 11:00 tries again because the check is strictly less-than.
    /// </summary>
    private static readonly TimeSpan RenewalRetry = TimeSpan.FromHours(1);
    /// <summary>
    /// Serializes StartHost and StopHost so that replacing and disposing the monitor cannot
    /// interleave.
    /// </summary>
    private static readonly object HostLifecycle = new();
    private static HostCertificateMonitor? hostMonitor;

    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim serial = new(1, 1);
    /// <summary>
    /// Last renewal failure per role, reported in that role's observation until a renewal succeeds
    /// or the role no longer needs one.
    /// </summary>
    private readonly Dictionary<ServerCertificateRole, string> renewalErrors = [];
    /// <summary>
    /// Earliest time a role that failed renewal may try again; cleared only on success.
    /// </summary>
    private readonly Dictionary<ServerCertificateRole, DateTimeOffset> nextRenewalAttempt = [];
    /// <summary>
    /// Lives as long as the monitor, so ProbeResults returns the outcomes of the latest probe pass
    /// between refreshes.
    /// </summary>
    private readonly OutboundIdleProbe idleProbe = new(null, null, null, 4, 32);
    /// <summary>
    /// Notice memory used when there is no context or the file cannot be read; after each Publish
    /// it holds the memory that Publish used.
    /// </summary>
    private CertificateNoticeMemory volatileMemory = new();
    private Timer? timer;
    /// <summary>
    /// Set after the first refresh that has a context, so interrupted-activation recovery runs only
    /// once per monitor.
    /// </summary>
    private bool recovered;
    /// <summary>
    /// Used as flags through Interlocked: requested marks pending work, draining marks a running
    /// drain loop.
    /// </summary>
    private int requested;
    private int draining;

    internal static void StartHost()
    {
        lock (HostLifecycle)
        {
            // The lock is re-entrant on the same thread, so this disposes any earlier monitor
            // before the new timer exists, and two monitors never tick at once.
            StopHost();
            var monitor = new HostCertificateMonitor();
            monitor.timer = new Timer(_ => monitor.QueueRefresh(),
                null, TimeSpan.FromSeconds(30), Interval);
            hostMonitor = monitor;
        }
    }

    internal static void StopHost()
    {
        lock (HostLifecycle)
        {
            // Clearing the static first makes RequestRefresh and ProbeResults see no monitor once
            // stopping has begun.
            var monitor = Interlocked.Exchange(ref hostMonitor, null);
            if (monitor == null)
            {
                return;
            }
            monitor.Dispose();
        }
    }

    /// <summary>
    /// Does nothing when no monitor is running.
    /// </summary>
    internal static void RequestRefresh() => hostMonitor?.QueueRefresh();

    /// <summary>The most recent idle-probe outcomes, for the certificate page's readiness register.</summary>
    internal static IReadOnlyList<OutboundProbeResult> ProbeResults()
        => hostMonitor?.idleProbe.Results ?? [];

    private void QueueRefresh()
    {
        if (lifetime.IsCancellationRequested)
        {
            return;
        }
        // The request is set before draining is claimed, so a loop that is already running picks
        // it up on its next check.
        _ = Interlocked.Exchange(ref requested, 1);
        // Only the caller that moves draining from 0 to 1 starts a loop; every other caller relies
        // on that loop.
        if (Interlocked.CompareExchange(ref draining, 1, 0) == 0)
        {
            _ = Task.Run(DrainAsync);
        }
    }

    private async Task DrainAsync()
    {
        try
        {
            // Exchange consumes the flag, so many requests made during one refresh collapse into a
            // single extra pass.
            while (!lifetime.IsCancellationRequested && Interlocked.Exchange(ref requested, 0) != 0)
            {
                try
                {
                    await RefreshAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // A failed refresh is logged and the loop goes on; the next timer tick tries
                    // again.
                    Log.Instance.Error(ex, "Certificate check failed.");
                }
            }
        }
        finally
        {
            // A request set after the loop's last check but before this reset would have seen
            // draining as 1 and started nothing, so the flag is checked again once draining is
            // cleared.
            _ = Interlocked.Exchange(ref draining, 0);
            if (!lifetime.IsCancellationRequested && Volatile.Read(ref requested) != 0)
            {
                QueueRefresh();
            }
        }
    }

    internal async Task RefreshAsync()
    {
        // Waiting on the lifetime token lets Dispose cancel a caller that is queued here, and the
        // semaphore also keeps direct calls from overlapping a drain.
        await serial.WaitAsync(lifetime.Token).ConfigureAwait(false);
        try
        {
            var token = lifetime.Token;
            var now = DateTimeOffset.UtcNow;
            var context = HostCertificateService.Context;
            var observations = new List<RoleObservation>();
            DateTimeOffset? issuerExpires = null;
            CrlPublicationStatus? crlStatus = null;
            // With no context, only the initialization error and empty observations reach the
            // assessment.
            if (context != null)
            {
                context.Roles.Refresh();
                if (!recovered)
                {
                    var recoveredJournal = await context.Activator.RecoverAsync(token).ConfigureAwait(false);
                    if (recoveredJournal != null)
                    {
                        Log.Instance.Warn($"Certificate activation for {recoveredJournal.Role} interrupted by a restart was resolved: {recoveredJournal.Phase}. {recoveredJournal.Detail}");
                    }
                    recovered = true;
                }
                foreach (var role in Enum.GetValues<ServerCertificateRole>())
                {
                    // Renewal runs before the selection is read, so the observation describes any
                    // certificate just activated.
                    await RenewIfDueAsync(context, role, now, token).ConfigureAwait(false);
                    var selection = context.Roles.Selection(role);
                    // The result is ignored; a failed load leaves certificate null, which empties
                    // both the usability list and the verification list below.
                    _ = context.Roles.TryLoad(selection, out var certificate, out var verificationProblem);
                    var unreadable = certificate != null ? context.Activator.Usability(selection) : Array.Empty<string>();
                    var unverified = certificate == null
                        ? Array.Empty<string>()
                        : HostCertificateService.AssessRole(
                            context.Authority, context.Imported, selection, certificate).Unverified;
                    var liveVerification = await context.Activator.VerifyLiveAsync(role, token).ConfigureAwait(false);
                    var newestActivation = context.Roles.History.FirstOrDefault(journal => journal.Role == role);
                    // The Count check is needed because All on an empty list is true, so without
                    // it a role with no listeners would be confirmed.
                    if (newestActivation?.Phase == ActivationPhase.RestartRequired && liveVerification.Count > 0
                            && liveVerification.All(result => result.Matched))
                    {
                        context.Roles.ConfirmUnverified(role,
                            "Confirmed by a later live handshake on "
                            + string.Join(", ", liveVerification.Select(result => result.Listener.Description)) + ".");
                        // History is read again so the observation carries the journal entry as
                        // the confirmation left it.
                        newestActivation =
                            context.Roles.History.FirstOrDefault(journal => journal.Role == role);
                    }
                    _ = renewalErrors.TryGetValue(role, out var renewalError);
                    observations.Add(new RoleObservation(
                        role, selection, certificate, verificationProblem, liveVerification,
                        renewalError, newestActivation, unreadable, unverified));
                }
                HostCertificateService.RefreshEligibility();
                HostCertificateService.SynchronizeIntermediates();
                // The authority certificate is disposed as soon as its expiry has been read.
                using var root = context.Authority.CreateAuthorityCertificate();
                // NotAfter is a local DateTime, so converting it to UTC gives an offset of zero.
                issuerExpires = new DateTimeOffset(root.NotAfter.ToUniversalTime());
                crlStatus = await HostCertificateService.EnsureCrlPublicationAsync(now).ConfigureAwait(false);
            }
            var conditions = new List<CertificateCondition>(HostCertificateConditions.Assess(new HostCertificateObservation(
                now,
                HostCertificateService.InitializationError,
                observations,
                issuerExpires,
                crlStatus,
                context?.Roles.StateProblem)));
            HostCertificateReadiness.OutboundDestinationInventory? destinations = null;
            if (context != null)
            {
                conditions.AddRange(await HostHttpSysBindings.RefreshAsync(context, token).ConfigureAwait(false));
                HostCertificateService.RefreshOutboundPolicy();
                destinations = HostCertificateReadiness.OutboundDestinations();
                await idleProbe.ProbeDueAsync(
                        destinations.Probed, context.OutboundObservations,
                        static () => OutboundTlsTrust.Evaluator, token)
                    .ConfigureAwait(false);
                conditions.AddRange(context.OutboundObservations.Assess(now));
                // Only Action-severity items become conditions; the third argument is true exactly
                // when the item names no workflow.
                foreach (var item in HostCertificateReadiness.Assess()
                                         .Where(static item => item.Severity == "Action"))
                {
                    conditions.Add(new CertificateCondition(
                        $"Certificate:Readiness:{item.Area}", item.WorkflowId, item.WorkflowId == Guid.Empty, 1,
                        item.Message + " " + item.Remediation));
                }
                var outboundPolicyProblem = HostCertificateService.OutboundPolicyProblem;
                if (outboundPolicyProblem != null)
                {
                    conditions.Add(new CertificateCondition(
                        "Certificate:OutboundPolicy", Guid.Empty, true, 1, outboundPolicyProblem));
                }
                var crlProblem = HostCertificateService.CrlPublicationProblem;
                if (crlProblem != null)
                {
                    conditions.Add(new CertificateCondition(
                        "Certificate:CrlPublication", Guid.Empty, true, 1,
                        crlProblem + " Clients that require revocation status refuse managed certificates once their cached list expires."));
                }
            }
            Publish(conditions, context, destinations);
        }
        finally
        {
            _ = serial.Release();
        }
    }

    private async Task RenewIfDueAsync(HostCertificateContext context, ServerCertificateRole role,
        DateTimeOffset now, CancellationToken token)
    {
        var selection = context.Roles.Selection(role);
        // Renewal applies only to a Managed selection whose hash resolves to a stored managed
        // certificate; anything else clears the role's error.
        var managed = selection is { Source: ServerCertificateSource.ManagedInstallation, ManagedSha256: not null }
            ? context.Roles.FindManaged(selection.ManagedSha256)
            : null;
        if (managed is null)
        {
            renewalErrors.Remove(role);
            return;
        }
        var expected = context.Authority.ServiceIdentities.Select(identity => identity.Name).ToArray();
        // Names are compared after an ordinal sort, so order does not matter but duplicates do:
        // {a,b} matches {b,a}, while {a,a,b} does not match {a,b}.
        var identitiesChanged = !expected.OrderBy(name => name, StringComparer.Ordinal).SequenceEqual(
            managed.Identities.OrderBy(name => name, StringComparer.Ordinal), StringComparer.Ordinal);
        // Distribution points are compared in order, and any difference forces a reissue even
        // before expiry.
        identitiesChanged |= !context.Authority.DistributionPointsFor(managed.CertificateSha256)
            .SequenceEqual(context.Authority.CrlDistributionPoints.Select(uri => uri.AbsoluteUri), StringComparer.Ordinal);
        var authorityRecord = context.Authority.IssuedCertificates
            .FirstOrDefault(record => record.CertificateSha256 == managed.CertificateSha256);
        // A certificate the authority no longer lists, or has revoked, is reissued too.
        identitiesChanged |= authorityRecord is null || authorityRecord.RevokedUtc != null;
        if (!identitiesChanged
                && !CertificateExpiryPolicy.ManagedRenewalDue(managed.NotBeforeUtc, managed.NotAfterUtc, now))
        {
            renewalErrors.Remove(role);
            return;
        }
        // The retry gate is checked only after a reissue is found necessary, so a role that no
        // longer needs one has its error cleared at once.
        if (nextRenewalAttempt.TryGetValue(role, out var nextAttempt) && now < nextAttempt)
        {
            return;
        }
        try
        {
            var replacement = ManagedServerCertificate.Issue(context.Authority, context.Protector, context.Authority.ServiceIdentities,
                TimeProvider.System, usage: role.Usage());
            var draft = context.Roles.AddManaged(role, replacement,
                identitiesChanged ? "Reissued for changed service identities." : "Automatic renewal before expiry.");
            var journal = await context.Activator.ActivateAsync(draft, token).ConfigureAwait(false);
            // Both Verified and RestartRequired count as success and clear the error and the retry
            // gate.
            if (journal.Phase is ActivationPhase.Verified or ActivationPhase.RestartRequired)
            {
                renewalErrors.Remove(role);
                nextRenewalAttempt.Remove(role);
                Log.Instance.Info($"Managed certificate for {role} renewed: {journal.Phase}. {journal.Detail}");
            }
            else
            {
                renewalErrors[role] = journal.Detail;
                nextRenewalAttempt[role] = now + RenewalRetry;
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            renewalErrors[role] = ex.Message;
            nextRenewalAttempt[role] = now + RenewalRetry;
            Log.Instance.Error(ex, $"Managed certificate renewal for {role} failed; it will be retried.");
        }
    }

    private void Publish(IReadOnlyList<CertificateCondition> conditions, HostCertificateContext? context,
        HostCertificateReadiness.OutboundDestinationInventory? destinations)
    {
        var memory = volatileMemory;
        if (context != null)
        {
            try
            {
                // If loading fails, the previous memory is kept, so notices already published may
                // be sent once more.
                memory = CertificateNoticeMemory.Load(context.Files);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Certificate notice state could not be read; notices may be repeated once.");
            }
            if (destinations != null)
            {
                // Conditions returned by OutboundIdleProbe.CarryForward are appended, given the
                // published notices, the current conditions, the observed scopes, the inventory's
                // probed and unprobed scopes and its unknown workflows.
                conditions = [.. conditions, .. OutboundIdleProbe.CarryForward(
                    memory.Published, conditions,
                    context.OutboundObservations.Snapshot().Select(static item => item.Scope),
                    destinations.Probed.Select(static target => target.Endpoint.ScopeKey)
                        .Concat(destinations.NotProbed.Select(static item => item.Scope).OfType<string>()),
                    destinations.UnknownWorkflows)];
            }
        }
        var plan = CertificateNoticePlanner.Plan(conditions, WorkflowHost.Instance.GetCertificateNoticeKeys(), memory);
        WorkflowHost.Instance.ApplyCertificateNotices(plan);
        // The in-memory copy is updated even when the save below fails, so this process still
        // avoids repeats until a restart.
        volatileMemory = memory;
        if (context != null)
        {
            try
            {
                memory.Save(context.Files);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Certificate notice state could not be saved; notices may be repeated after a restart.");
            }
        }
    }

    public void Dispose()
    {
        // Cancelling first makes any timer callback that still fires return early in QueueRefresh
        // and stops a running drain loop.
        lifetime.Cancel();
        timer?.Dispose();
    }
}
