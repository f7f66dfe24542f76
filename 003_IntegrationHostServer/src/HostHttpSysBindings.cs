/*
 * Connects the host's certificate services to HTTP.sys binding management. Start builds a
 * listener-scopes object around a binding lifecycle, publishes it in a static field, and installs
 * Acquire and ConfirmExisting as the hooks HostServerCertificates calls when it creates or adopts
 * receiver bindings. The certificate monitor later calls RefreshAsync, which reconciles the
 * bindings against ConfiguredRegistrations and turns each binding report into administrator
 * conditions; WithdrawNowAsync takes managed bindings down before a restart. Start and Disable
 * change the shared static state under Gate, and readers use volatile reads. Reports keep coming
 * from the last published scopes after a stop clears the current one.
 */
using DravaZo;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.RuntimePrivileges;
using DravaZo.Security;
using IntegrationHost.Certificates.Lifecycle.HttpSys;
using IntegrationHost.Certificates.Lifecycle.Monitoring;
using System.Collections.Concurrent;
using System.Net;

namespace IntegrationHost.Server
{
    /// <summary>Wires the certificate lifecycle into the parts of the host that own bindings and
    /// listeners, and takes one managed binding down as a listener recovers from a refused certificate.</summary>
    /// <remarks>HTTP.sys bindings belong to the whole machine, so two installations on one machine that each
    /// reserve the same prefix but load different SSL certificates would keep taking over one
    /// another's bindings. The reservation is confirmed before it is changed, and an installation
    /// that cannot confirm its own reservation is not started, instead of being allowed to take over another.
    /// Whether a receiver must stop first is the library's decision
    /// (<see cref="IHttpSysBindingHelper.HasOngoingConnections"/>), and it is reported per withdrawn binding
    /// (<see cref="HttpSysBindingReport.Detail"/>), so a refused certificate that nothing is using is taken
    /// down without the workflows that own the listeners being stopped first, and a binding that is in use
    /// stays in use. The helper is reached through the DravaZo runtime privilege guard, which holds the only
    /// Windows capability check used by the whole host; the host holds no privileged capabilities of its own.</remarks>
    internal static class HostHttpSysBindings
    {
        /// <summary>The confirmation registration found the prefix already registered, so another installation holds it.</summary>
        private const int AlreadyRegistered = 183;
        /// <summary>
        /// Throttle for Acquire's refresh requests: a prefix whose binding has a problem or no
        /// managed thumbprint asks the monitor at most once per interval. For example, a failing
        /// prefix acquired twice 30 seconds apart requests one refresh, and requests again on the
        /// first acquire 60 or more seconds after that request.
        /// </summary>
        private static readonly TimeSpan RefreshRequestInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Serializes Start and Disable so the scopes field and the two HostServerCertificates
        /// hooks always change together; readers outside the lock use Volatile.Read instead of
        /// taking it.
        /// </summary>
        private static readonly object Gate = new();

        /// <summary>The process's current bindings collection; a re-initialization swaps in a fresh one rather than
        /// clearing it, so listeners that hold a reference to the old instance can never move bindings that are no
        /// longer its own. Read under <see cref="Gate"/>, but each binding already takes the collection's own lock.</summary>
        private static HttpSysListenerScopes? scopes;

        /// <summary>Reports must still be served after the host begins stopping (the library's contract,
        /// <see cref="HttpSysListenerScopes.StopManagedReceivers"/>), and stopping clears
        /// <see cref="scopes"/> — so the bindings that are being withdrawn are kept here and their report keeps coming.</summary>
        private static HttpSysListenerScopes? lastScopes;

        /// <summary>When the host was last asked to check its certificate state for each prefix, so a
        /// managed binding that has failed is not re-checked on every request.</summary>
        private static readonly ConcurrentDictionary<string, DateTimeOffset> refreshRequested =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The host HTTP.sys bindings, or null when certificate lifecycle management did not initialize
        /// or the host does not run on Windows.</summary>
        internal static HttpSysBindingLifecycle? Lifecycle =>
            Volatile.Read(ref scopes)?.Lifecycle;

        /// <summary>The outcome of every binding the host has adopted, bound, checked or could not act on, in prefix order.
        ///
        /// Kept after the certificate lifecycle shuts down, because the host serves these reports while it stops, and a propagation still
        /// in progress can record its outcome only after shutdown began. It stays empty on a host that has not run in this process.</summary>
        internal static IReadOnlyList<HttpSysBindingReport> Reports =>
            (Volatile.Read(ref scopes) ?? Volatile.Read(ref lastScopes))?.Reports
                ?? Array.Empty<HttpSysBindingReport>();

        /// <summary>Set up the HTTP.sys bindings and register the factory and the confirmation with the host
        /// settings. The bindings state is created from the context's file locations but does not read the store,
        /// so the background reserver and the first receiver creation see the persisted bindings.</summary>
        internal static void Start(HostCertificateContext? context)
        {
            // The provisioner is read before the lock is taken. When it is null, or the OS is not
            // Windows, the branch below leaves the host with no scopes and no hooks, so neither
            // Acquire nor ConfirmExisting can be reached through the host settings.
            var provisioner = RuntimePrivilegeGuard.CertificateProvisioner;
            lock (Gate)
            {
                if (provisioner is null || !OperatingSystem.IsWindows())
                {
                    // Scopes and hooks are cleared together, so nothing reaches a lifecycle
                    // through a hook left over from an earlier Start; lastScopes is not touched,
                    // so Reports still serves the previous instance.
                    Volatile.Write(ref HostHttpSysBindings.scopes, null);
                    HostServerCertificates.AcquireHttpSysBinding = null;
                    HostServerCertificates.ConfirmExistingHttpSysBinding = null;
                    return;
                }
                // Reinitializing starts from an empty set of bindings, because a binding that was on one installation's
                // cannot be left managed here afterwards. The host keeps serving its reports while it stops, so that the
                // listeners it is taking down are not refused an answer, and those reports are what can still be returned.
                HostHttpSysBindings.scopes = context is null ? null : new HttpSysListenerScopes(
                    new HttpSysBindingLifecycle(
                        context.Files,
                        new HttpSysBindingHelperAdapter(provisioner),
                        () => (HostCertificateService.Context
                            ?? throw new InvalidOperationException("Certificate management is not active.")).Authority,
                        Route.PresentedAsync,
                        problemFor: Reservations.ProblemFor),
                    new HostHttpSysBindings.WorkflowControl());
                // With a null context the new scopes value is null, so the current bindings are
                // cleared while lastScopes keeps the previous instance for Reports and for the
                // background withdrawal below.
                Volatile.Write(ref HostHttpSysBindings.scopes, HostHttpSysBindings.scopes);
                if (HostHttpSysBindings.scopes is not null)
                {
                    // lastScopes is only ever replaced by a non-null instance, here, so neither
                    // Start nor Disable can leave Reports without the last bindings it served.
                    Volatile.Write(ref HostHttpSysBindings.lastScopes, HostHttpSysBindings.scopes);
                }
                // The hooks are installed even when context is null and scopes is therefore null;
                // Acquire then throws that certificate management is not available, and
                // ConfirmExisting records nothing.
                HostServerCertificates.AcquireHttpSysBinding = Acquire;
                HostServerCertificates.ConfirmExistingHttpSysBinding = ConfirmExisting;
            }

            // The withdrawal runs on a thread-pool task whose result is discarded, so Start
            // returns at once and any failure of the withdrawal is not observed by this caller.
            if (context is null)
            {
                // A host that stopped leaves its managed listeners serving; take their bindings down as warned,
                // without blocking shutdown on the HTTP.sys helper. While Windows is refused, its withdrawal
                // instead waits in the privilege service until the grant is restored or the host stops.
                _ = Task.Run(() => Volatile.Read(ref lastScopes)?.StopManagedReceivers());
            }
        }

        /// <summary>Stop controlling bindings, when the Windows helper is not used or certificate lifecycle management
        /// is not available on this host.</summary>
        internal static void Disable()
        {
            // Unlike Start, Disable leaves lastScopes in place, so Reports keeps returning the
            // last scopes' reports after a disable.
            lock (Gate)
            {
                Volatile.Write(ref scopes, null);
                HostServerCertificates.AcquireHttpSysBinding = null;
                HostServerCertificates.ConfirmExistingHttpSysBinding = null;
            }
        }

        /// <summary>Confirms that the URL reservation still grants this process the prefix before a binding, a health check or an
        /// outcome listener relies on it. The check is made through the DravaZo runtime privilege guard,
        /// which holds the only Windows capability check the host uses. This stops the host from driving a reservation
        /// that is gone, and from checking another installation's prefix at all: the reservation is what determines whose loaded
        /// certificate a prefix's traffic is served with.</summary>
        private static void RequireReservation(string prefix)
        {
            // Refusing when the guard is disabled makes the reservation preflight fail closed: the
            // lifecycle receives an exception instead of a reservation that was never confirmed.
            // Any exception from the guard call below also propagates unchanged.
            if (!RuntimePrivilegeGuard.IsEnabled)
            {
                // Without the guard the reservation cannot be confirmed, so nothing relies on it.
                throw new InvalidOperationException("The runtime endpoint check is not active, so the URL reservation of " + prefix + " cannot be confirmed.");
            }
            RuntimePrivilegeGuard.EnsureHttpSysUrlReservation(prefix);
        }

        /// <summary>The provisioning endpoint preflight for the confirmation route: the endpoint is checked
        /// through the DravaZo runtime privilege guard, and the certificate the confirmation registration is about to
        /// present is checked against the management key usages.</summary>
        private static void RequireCheckedScope(string prefix, string thumbprint)
        {
            // Same fail-closed rule for the confirmation route: without the guard no registration
            // is opened. The guard check below takes the prefix, the HttpHelpers assembly GUID and
            // the thumbprint about to be presented.
            if (!RuntimePrivilegeGuard.IsEnabled)
            {
                throw new InvalidOperationException("The runtime endpoint check is not active, so no confirmation registration is opened for " + prefix + ".");
            }
            RuntimePrivilegeGuard.EnsureHttpSysEndpoint(
                prefix, DravaZo.Http.HttpHelpers.AssemblyGuid, thumbprint);
        }

        /// <summary>Opens a listener on the route's prefix for the brief window in which its certificate is replaced, so the calling
        /// application's own listener is not published for that window. Returns null when another listener already has the prefix.</summary>
        private static IDisposable? OpenConfirmationRegistration(string prefix)
        {
            // On success the started listener itself is returned as the IDisposable, so the caller
            // owns it and ends the registration by disposing it.
            var listener = new HttpListener();
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                return listener;
            }
            catch (HttpListenerException exception) when (exception.ErrorCode == AlreadyRegistered)
            {
                // Only the already-registered error code maps to null, which the caller reads as
                // another listener holding the prefix; the listener is closed before returning.
                listener.Close();
                return null;
            }
            catch
            {
                // Every other failure closes the listener and rethrows the original exception, so
                // no listener outlives a failed start.
                listener.Close();
                throw;
            }
        }

        /// <summary>Resolves the thumbprint an HTTP.sys receiver creation uses for a workflow. The lifecycle is
        /// resolved here, at use, since it belongs to the certificate service and can change as that service changes.</summary>
        /// <exception cref="InvalidOperationException">Certificate management is not available on this host, or the binding
        /// cannot be used now and waits for its next attempt.</exception>
        private static string Acquire(string prefix, Guid workflowId)
        {
            // Lifecycle is read once into a local, so a concurrent Disable or re-Start cannot swap
            // it between these checks and the call below; the message carries the certificate
            // service's initialization error.
            var lifecycle = Lifecycle ?? throw new InvalidOperationException(
                "Certificate management is not available, so HTTP.sys bindings that use host certificates are not used until it is restored: " +
                HostCertificateService.InitializationError);
            var context = HostCertificateService.Context
                ?? throw new InvalidOperationException("Certificate management is not active.");
            // A null endpoint means the prefix cannot be managed at all. This is reported with the
            // reason from the out parameter before the lifecycle is touched, and no refresh is
            // requested for it.
            if (HttpSysBindingLifecycle.EndpointFor(prefix, out var unmanageable) is null)
            {
                throw new InvalidOperationException(
                    "The HTTP.sys binding for " + prefix + " cannot be managed: " + unmanageable);
            }
            // The lifecycle is given the names of the authority's service identities. The returned
            // use carries a Problem, a ManagedThumbprint, or neither, and the steps below depend
            // on which.
            var use = lifecycle.Acquire(prefix, workflowId, context.Authority.ServiceIdentities
                .Select(identity => identity.Name).ToArray());
            // Keep checking the prefix until it has a running, configured binding again, because a sweep or a check that runs
            // while something else holds the host lifecycle lock does no work and waits for the next one. A check is requested
            // at most once a minute per prefix.
            var now = DateTimeOffset.UtcNow;
            // The refresh is requested before the Problem check throws, so the monitor rechecks a
            // failing prefix even though this call fails. A use with no problem but no thumbprint
            // also triggers it.
            if ((use.Problem is not null || use.ManagedThumbprint is null) &&
                (!refreshRequested.TryGetValue(prefix, out var requested) || now - requested >= RefreshRequestInterval))
            {
                // The dictionary compares keys case-insensitively, so prefixes differing only in
                // case share one throttle entry.
                refreshRequested[prefix] = now;
                HostCertificateMonitor.RequestRefresh();
            }
            if (use.Problem is not null)
            {
                throw new InvalidOperationException(
                    "The HTTP.sys binding for " + prefix + " cannot be used now: " + use.Problem);
            }
            return use.ManagedThumbprint!;
        }

        /// <summary>A reported failure to adopt a binding after receiver creation fails is logged rather than
        /// failing the calling thread, since receiver creation is where the binding really fails.</summary>
        private static void ConfirmExisting(string prefix, Guid workflowId, string thumbprint)
        {
            try
            {
                // With no lifecycle the call is skipped and nothing is recorded. Only
                // ArgumentException is turned into a warning; any other exception reaches the
                // caller.
                Lifecycle?.RecordVerifiedExistingBinding(prefix, thumbprint);
            }
            catch (ArgumentException exception)
            {
                Log.Instance.Warn("The existing HTTP.sys binding for " + prefix +
                    " was not recorded for adoption: " + exception.Message);
            }
        }

        /// <summary>Takes down the managed bindings of this process, for instance before the host restarts so the replacement process
        /// can load its own certificates and reserve the prefixes, instead of being refused for them.
        ///
        /// The listeners that hold the bindings outlive the host, and without this they would keep serving the certificate that is normally being replaced, because
        /// HTTP.sys keeps the bindings while the process lives: the first request to each prefix after the restart would then
        /// fail instead of being served.</summary>
        internal static async Task WithdrawNowAsync(string reason, CancellationToken cancellation)
        {
            // With no current scopes nothing is withdrawn, and no refresh is requested because the
            // finally below is never reached.
            var current = Volatile.Read(ref scopes);
            if (current is null)
            {
                return;
            }
            // The configured registrations are read from the context the host had when the withdrawal began.
            var context = HostCertificateService.Context;
            // The refresh request in the finally runs whether the withdrawal completes, throws or
            // is cancelled, so the monitor rechecks the bindings after every withdrawal attempt.
            try
            {
                // The registrations are produced lazily by the delegate from the context captured
                // above; when no context was active, the lifecycle is given an empty list of
                // configured registrations.
                await current.WithdrawNowAsync(
                    reason,
                    () => context is null ? Array.Empty<HttpSysRegistration>() : ConfiguredRegistrations(context),
                    cancellation)
                    .ConfigureAwait(false);
            }
            finally
            {
                // The host waits for its background checks, so this request cannot keep it waiting.
                HostCertificateMonitor.RequestRefresh();
            }
        }

        /// <summary>Checks the bindings against the host's current settings and certificates, and returns what
        /// needs a server administrator to fix — empty when every configured endpoint has a binding and no
        /// adoption failed. Called by the host certificate monitor, which also alerts on it.</summary>
        /// <remarks>A refusal stops only the receivers bound to the prefix's key and its issuing authority,
        /// because only those were bound to the certificate that was refused; receivers on another certificate on
        /// the same prefix keep serving, and their bindings are left alone. Propagation stated in the binding's
        /// grace window is waited out, and withdrawal is refused while a receiver is running, unless a host
        /// restart is waiting for exactly that moment. The configured bindings are passed to the lifecycle as
        /// deliberate, so the host cannot later remove them as unconfigured. A host that is
        /// stopping holds no bindings, and the lifecycle leaves anything still standing to the host's own removal.</remarks>
        internal static async Task<IReadOnlyList<CertificateCondition>> RefreshAsync(
            HostCertificateContext context, CancellationToken cancellation)
        {
            // Without current scopes no conditions are returned, so a disabled or stopped host
            // raises no HTTP.sys alerts from here.
            var current = Volatile.Read(ref scopes);
            if (current is null)
            {
                return Array.Empty<CertificateCondition>();
            }
            var badScopes = await current.RefreshAsync(
                () => ConfiguredRegistrations(context), cancellation).ConfigureAwait(false);
            // A non-null result means the bindings could not be checked. Per-binding reports are
            // then not turned into conditions, and this single critical condition with an empty
            // workflow id stands in for all of them until a later check succeeds.
            if (badScopes is not null)
            {
                // Receivers whose certificate is refused were stopped while the check was in progress; the others
                // keep their state until the bindings can be checked again.
                return
                [
                    new CertificateCondition(
                        "Certificate:HttpSys",
                        Guid.Empty,
                        critical: true,
                        severity: 1,
                        "The HTTP.sys certificate bindings could not be checked: " + badScopes.Message +
                            " Receivers whose certificate is refused were stopped; the others keep their state, " +
                            "and nothing is changed until the bindings can be checked."),
                ];
            }

            // Otherwise each binding report yields the conditions it needs an administrator for.
            return current.Reports.SelectMany(Conditions).ToArray();
        }

        /// <summary>The HTTP.sys bindings that should exist, one per enabled workflow receiver configured to
        /// use the host certificate: the endpoint prefix, the certificate references to it, and the hosts that
        /// its clients may use.</summary>
        internal static IReadOnlyList<HttpSysRegistration> ConfiguredRegistrations(HostCertificateContext context)
        {
            // Identity names are computed once and shared by every registration built below.
            var identities = context.Authority.ServiceIdentities
                .Select(identity => identity.Name).ToArray();
            var registrations = new List<HttpSysRegistration>();
            foreach (var setting in context.Files.GetReceiverSettings().ToList())
            {
                // A setting is skipped when it is disabled, is not an HTTP receiver, does not use
                // SSL, uses the integration host service address, or uses neither the default SSL
                // certificate nor a managed certificate reference. For example, an SSL receiver
                // with a literal thumbprint typed in is never registered, so its binding stays
                // outside management.
                if (setting is ReceiverSetting { Disabled: true } ||
                    setting is not IHttpReceiverSetting http ||
                    !http.UseSsl || http.UseIntegrationHostServiceAddress ||
                    !(http.UseDefaultSSLCertificate || ManagedCertificateReferences.IsReference(http.CertificateThumbPrint)))
                {
                    continue;
                }
                // GetURL(true) gives the prefix the binding is registered under. A URL that
                // EndpointFor cannot manage is dropped silently here, while Acquire reports the
                // same case as an error.
                var url = http.GetURL(true);
                if (HttpSysBindingLifecycle.EndpointFor(url, out _) is null)
                {
                    continue;
                }
                // One registration per receiver setting, so two receivers on the same URL yield
                // two registrations that differ only in their setting id.
                registrations.Add(new HttpSysRegistration(url, setting.Id, identities));
            }
            return registrations;
        }

        /// <summary>What one planned binding needs a server administrator to fix or remove — an adoption that
        /// failed, or one that waits for a host upgrade — or that the Windows helper did not check in time.</summary>
        private static IEnumerable<CertificateCondition> Conditions(HttpSysBindingReport report)
        {
            // Every condition for one prefix shares this code, so the several conditions produced
            // for its workflows below differ only in their workflow id.
            var code = "Certificate:HttpSys:" + report.EndpointPrefix;
            bool critical;
            string text;
            // The branches are checked in order: a refusal wins over any stage, and only the last
            // branch can decide that a report needs no condition at all.
            if (report.Refused)
            {
                // A refused certificate stops the receivers bound to it, so the warning names their workflows.
                critical = true;
                text = "The HTTP.sys certificate for " + report.EndpointPrefix +
                    " is refused, so its HTTP receivers are stopped until a replacement is approved and bound: " + report.Detail;
            }
            else if (report.Stage is "RecoveryRequired" or "NotApplied")
            {
                // The binding could not be brought to its planned state, so the administrator sees the outcome in the original words.
                critical = true;
                text = "The HTTP.sys binding for " + report.EndpointPrefix +
                    " needs a server administrator to reconcile it: " + report.Detail;
            }
            else
            {
                // A report that needs no administrator is dropped, unless its stage is
                // HelperUnavailable, which is always raised.
                if (!report.NeedsAdministrator && report.Stage is not "HelperUnavailable")
                {
                    yield break;
                }
                // Here criticality depends on expiry: a report with no bound certificate is never
                // critical, and a bound one is critical only when the policy's step for its
                // NotAfter at the current time is 3 or more.
                critical = report.Bound is { } bound &&
                    CertificateExpiryPolicy.Step(bound.NotAfter, DateTimeOffset.UtcNow) >= 3;
                text = "The HTTP.sys certificate for " + report.EndpointPrefix +
                    " (" + string.Join(", ", report.UrlPrefixes) + "): " + report.Detail;
            }
            // A report with no workflows still yields one condition with an empty workflow id, so
            // a binding that no workflow owns is still reported.
            if (report.Workflows.Count == 0)
            {
                yield return new CertificateCondition(code, Guid.Empty,
                    critical, severity: 1, text);
                yield break;
            }
            // Otherwise each owning workflow gets its own condition with the same text and
            // criticality.
            foreach (var workflow in report.Workflows)
            {
                yield return new CertificateCondition(code, workflow,
                    critical, severity: 1, text);
            }
        }

        /// <summary>Resolves workflows through the host, with no knowledge of the host's type.</summary>
        private sealed class WorkflowControl : IHttpSysWorkflowControl
        {
            /// <summary>
            /// A workflow the host does not know is reported as not running.
            /// </summary>
            public bool IsRunning(Guid workflowId) =>
                WorkflowHost.Instance.GetWorkflow(workflowId)?.IsRunning == true;

            public void Stop(Guid workflowId) => WorkflowHost.Instance.Stop(workflowId);

            public void Start(Guid workflowId) => WorkflowHost.Instance.Start(workflowId);

            public void Log(HttpSysLogLevel level, string message, Exception? exception = null)
            {
                // Info and Warn map directly; any other level value is logged as an error, with
                // the exception attached when one is given.
                switch (level)
                {
                    case HttpSysLogLevel.Info: DravaZo.Log.Instance.Info(message); break;
                    case HttpSysLogLevel.Warn: DravaZo.Log.Instance.Warn(message); break;
                    default:
                        if (exception is null) DravaZo.Log.Instance.Error(message);
                        else DravaZo.Log.Instance.Error(exception, message);
                        break;
                }
            }
        }

        /// <summary>The confirmation route: its preflight checks the endpoint and the certificate about to be presented
        /// through the runtime privilege guard, and its registration is opened on the route's prefix by the host.</summary>
        private static readonly HttpSysConfirmationRoute Route =
            new(RequireCheckedScope, OpenConfirmationRegistration);

        /// <summary>The URL reservation preflight, which confirms the reservation through the runtime privilege guard.</summary>
        private static readonly HttpSysReservationPreflight Reservations =
            new(RequireReservation);
    }
}
