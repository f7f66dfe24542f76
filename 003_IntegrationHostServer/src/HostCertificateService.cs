/*
 * Runs the certificate lifecycle for the standalone service behind a single lock. Initialize opens
 * the protected state and builds a HostCertificateContext. It also wires process-wide resolver
 * delegates that read Context at each call, so swapping Context redirects every consumer at once.
 * When opening fails, the catch either keeps the previous configuration or fails closed, clearing
 * the resolvers and refusing outbound TLS. RefreshOutboundPolicy, RefreshEligibility,
 * EnsureCrlPublicationAsync and SynchronizeIntermediates are re-run after anything that changes
 * listeners, roles or the authority, and each reads Context once so it works on one snapshot.
 * RestoreAuthority and ReplaceAuthorityAsync rebuild the context and then replay the same refresh
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Http;
using DravaZo.Security;
using IntegrationHost.Certificates.Lifecycle;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Types;
using IntegrationHost.Certificates.Lifecycle.Outbound;
using IntegrationHost.Certificates.Lifecycle.Roles;
using IntegrationHost.Certificates.Lifecycle.Storage;
using IntegrationHost.Certificates.Trust;

namespace IntegrationHost.Server;

/// <summary>
/// Runs certificate management for the standalone service.
/// </summary>
/// <remarks>
/// Editor hosts do not manage certificates themselves.
/// </remarks>
internal static class HostCertificateService
{
    /// <summary>
    /// Serializes Initialize, RestoreAuthority and the replacement step of ReplaceAuthorityAsync;
    /// the refresh methods do not take it and instead read Context once into a local.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Registration of the service's own listener; it is swapped atomically in RegisterHostListener
    /// and cleared in Stop, and the previous one is disposed after the swap.
    /// </summary>
    private static IDisposable hostListenerRegistration;
    /// <summary>
    /// Lease on the state files, held while this process owns them; a previous lease is exchanged
    /// out and disposed, and a failed start or a restore releases it.
    /// </summary>
    private static IDisposable ownerLease;
    /// <summary>
    /// Set at the start of Create, before the lease and the build are attempted, so a failed start
    /// can still ask whether the previous configuration may be kept; RestoreAuthority reuses it
    /// when present.
    /// </summary>
    private static ICertificateStateFiles stateFiles;
    /// <summary>
    /// Recorded on every Initialize call, even one that returns early, so RestoreAuthority can
    /// restart management later without being given the address again.
    /// </summary>
    private static string initializedHostUrl;
    /// <summary>
    /// Fixed context name for the key protector of imported certificates, kept apart from the
    /// per-installation protectors that ProtectorFor creates from an installation id.
    /// </summary>
    private const string ImportedKeyContext = "imported-organisation-certificates";
    /// <summary>
    /// 0 while the outbound policy builds and 1 while it fails; it is exchanged atomically so the
    /// log entry and refresh request happen only when the state changes, not on every failed
    /// rebuild.
    /// </summary>
    private static int outboundPolicyFailing;
    /// <summary>
    /// One publication instance for the life of the process; it is carried across authority
    /// replacement and disposed only by Stop.
    /// </summary>
    private static readonly CrlPublication crlPublication = new();

    /// <summary>The managed certificate context, or nothing when managed certificates are not in use on this host.</summary>
    internal static HostCertificateContext Context { get; private set; }

    /// <summary>Why the managed certificate context could not be created, when it could not.</summary>
    internal static string InitializationError { get; private set; }

    /// <summary>Ports the revocation list is currently served on.</summary>
    internal static IReadOnlyList<int> ServingCrlPorts { get; private set; } = Array.Empty<int>();

    /// <summary>Whether the current host should run certificate management.</summary>
    /// <remarks>
    /// Desktop and Web Editor hosts do not manage certificates.
    /// </remarks>
    internal static bool ShouldManage =>
        EnvironmentFunctions.Instance.IsStandAlone &&
        !WebEditorHost.IsEnabled && !DesktopEditorHost.IsEnabled &&
        (OperatingSystem.IsWindows() || OperatingSystem.IsLinux());

    /// <summary>Whether managed certificates are in use.</summary>
    internal static bool IsActive => Context != null;

    /// <summary>True while managed certificate management could not be completed successfully and no fallback outbound policy could be used.</summary>
    internal static bool FailedClosed { get; private set; }

    /// <summary>
    /// True when refresh and shutdown must treat the service as managed: either management is running or it deliberately failed
    /// closed. When neither is true the host is using the legacy certificate configuration.
    /// </summary>
    internal static bool UsesRoleCertificates => IsActive || FailedClosed;

    /// <summary>Why outbound TLS is currently refused, or nothing when it is permitted.</summary>
    internal static string OutboundPolicyProblem { get; private set; }

    /// <summary>Why the revocation list is not being published, or nothing.</summary>
    internal static string CrlPublicationProblem { get; private set; }

    /// <summary>Why the public copy of the authority is not being written, or nothing.</summary>
    internal static string PublicTrustProblem { get; private set; }

    /// <summary>Where the authority publishes its current copies.</summary>
    /// <remarks>A path under ProgramData.</remarks>
    internal static string PublicTrustDirectory =>
        System.IO.Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "Landario", "PublicTrust");

    /// <summary>Restores the authority from a recovery package and restarts management with the recorded roles.</summary>
    /// <remarks>
    /// Only for when the authority is lost; host roles whose key was not in the package receive new certificates from what is
    /// restored.
    /// </remarks>
    internal static string RestoreAuthority(byte[] package, string password, bool adoptDifferentAuthority)
    {
        lock (Gate)
        {
            // A running context means the authority is not lost, so a restore over it is refused
            // before anything on disk changes.
            if (Context != null)
            {
                throw new InvalidOperationException("Certificate management is running with an authority; a recovery package is only used when the authority is lost.");
            }
            // Reuses the files opened by an earlier failed start when there are any, otherwise
            // opens the same security directory that Create uses.
            var files = stateFiles ?? new ProtectedCertificateStateFiles(AdminSecurityService.SecurityDirectoryPath, null);
            CertificateInstallation.RestoreAuthority(files, ProtectorFor(files), package, password, null, adoptDifferentAuthority);
            // The lease from the earlier attempt is released so that the Initialize call below can
            // acquire a new one in Create.
            var staleOwner = Interlocked.Exchange(ref ownerLease, null);
            staleOwner?.Dispose();
            // Both are cleared so the restart below reports its own outcome; Initialize sets them
            // again if it fails.
            FailedClosed = false;
            InitializationError = null;
        }
        // Read after the lock is released; it is null only when Initialize never ran in this
        // process.
        var url = initializedHostUrl;
        if (url == null)
        {
            throw new InvalidOperationException("The host address is not known; restart the service to finish.");
        }
        // Takes the lock itself, and because Context is still null it runs the full start sequence
        // rather than returning early.
        Initialize(url);
        // Initialize does not throw when it fails, so success is judged from whether it produced a
        // context.
        return Context != null
            ? "The authority was restored and certificate management restarted. Host roles whose keys could not be restored receive new certificates from it."
            : "The authority was restored, but certificate management did not start: " + InitializationError;
    }

    /// <summary>
    /// Starts certificate management. Call once at startup with the host's own address, before any workflow runs and before
    /// anything resolves a certificate through the reference form.
    /// </summary>
    internal static void Initialize(string hostUrl)
    {
        lock (Gate)
        {
            initializedHostUrl = hostUrl;
            // A second call after a successful start, or a call on a host that does not manage
            // certificates, only records the address.
            if (Context != null || !ShouldManage) return;
            var previousReceiverCertificate = HostServerCertificates.DefaultReceiverCertificate;
            var previousReferenceResolver = ManagedCertificateReferences.Resolver;
            try
            {
                Context = Create(hostUrl);
                FailedClosed = false;
                InitializationError = null;
                // Each delegate below reads Context when it is invoked rather than capturing it
                // now, so a later replacement of Context takes effect for every caller without
                // rewiring.
                HostServerCertificates.DefaultReceiverCertificate = () => Context?.Eligible[ServerCertificateRole.ReceiverServer].Current();
                // Only the server and client reference forms resolve; any other usage yields null,
                // and so does every form while Context is null.
                ManagedCertificateReferences.Resolver = reference => ManagedCertificateReferences.UsageOf(reference) switch
                {
                    ManagedCertificateReferenceUsage.ReceiverServer => Context?.Eligible[ServerCertificateRole.ReceiverServer].Current(),
                    ManagedCertificateReferenceUsage.HttpClient => Context?.ClientCertificate.Current(),
                    _ => null,
                };
                // On Windows the server store is the machine store, so these imported-certificate
                // lookups are wired only elsewhere, where the imported store also serves as the
                // server store.
                if (!OperatingSystem.IsWindows())
                {
                    ProtectedCertificateLookup.Resolver = thumbprint => Context?.Imported.FindWithPrivateKey(thumbprint);
                    // Receiver use is checked as server-only and any other usage as client-only,
                    // against the authority's recorded revocations and distrusted authorities; the
                    // out value is returned only when the check returns true, otherwise null.
                    ProtectedCertificateLookup.UsageProblem = (thumbprint, usage) =>
                    {
                        var current = Context;
                        // With no context, every thumbprint gets this fixed reason and the
                        // imported store is not consulted.
                        if (current == null)
                        {
                            return "certificate management is not available, so imported certificates are not used until it is restored.";
                        }
                        return current.Imported.TryCheckUse(thumbprint, usage == ManagedCertificateReferenceUsage.ReceiverServer
                            ? ManagedCertificateUsage.ServerOnly : ManagedCertificateUsage.ClientOnly, out var use, current.Authority.IsRecordedRevoked, current.Authority.DistrustedAuthorities)
                                ? use : null;
                    };
                    ProtectedCertificateLookup.Presentation = certificate => Context?.Imported.PresentationFor(certificate);
                }
                // A receiver listener adds local endpoints that the outbound policy covers, so
                // every registration rebuilds the policy and asks the monitor to refresh.
                HostServerCertificates.RegisterDefaultReceiverListener = (address, port, description) =>
                {
                    var current = Context ?? throw new InvalidOperationException("Certificate management is not available, so the receiver listener cannot be registered.");
                    var registration = current.Listeners.Register(ServerCertificateRole.ReceiverServer, new(ConnectAddress(address), port, "localhost", description));
                    RefreshOutboundPolicy();
                    HostCertificateMonitor.RequestRefresh();
                    return registration;
                };
                // Captured here because the tracker belongs to this context; ReplaceAuthorityAsync
                // hands the same tracker to the rebuilt context, so recording continues after a
                // replacement.
                var context = Context;
                context.OutboundObservations.Changed = HostCertificateMonitor.RequestRefresh;
                OutboundTlsTrust.Observe = observation => context.OutboundObservations.Record(observation.Decision, observation.WorkflowId);
                // Runs the async reissue on the thread pool and blocks until it finishes;
                // GetResult rethrows the first exception unwrapped, which sends it to the catch
                // below and discards the new context.
                foreach (var line in Task.Run(() => ReissueFromReplacedAuthorityAsync(context, CancellationToken.None)).GetAwaiter().GetResult())
                {
                    Log.Instance.Warn("Certificate role reissued at startup after an authority replacement: " + line);
                }
                // The refresh steps follow the reissue so each works from the reissued roles; the
                // bindings are started last, with the finished context.
                RefreshOutboundPolicy();
                RefreshEligibility();
                SynchronizeIntermediates();
                HostHttpSysBindings.Start(Context);
                Log.Instance.Info("Certificate management initialized from " + Context.Files.DirectoryPath + ".");
            }
            catch (Exception exception)
            {
                // Nothing from this attempt stays reachable: clearing Context turns the resolver
                // delegates above into null lookups, and the lease is released.
                Context = null;
                var owner = Interlocked.Exchange(ref ownerLease, null);
                owner?.Dispose();
                // Keep an already-running configuration when only this attempt failed; otherwise make outbound trust
                // unavailable before the host starts rather than guessing at a configuration that cannot be read.
                var preserves = stateFiles != null && CertificateInstallation.AllowsPreviousConfiguration(stateFiles);
                // The evaluator is replaced on both paths, but OutboundPolicyProblem is cleared
                // only when the previous configuration is kept.
                OutboundTlsTrust.Evaluator = CertificateInstallation.OutboundEvaluatorAfterFailedOpen(stateFiles);
                OutboundPolicyProblem = preserves ? null
                    : "Certificate management state could not be loaded, so every outbound TLS connection is refused until it is restored.";
                if (!preserves)
                {
                    // Fails closed: every resolver returns no certificate and the bindings start
                    // without a context, so listeners that use host certificates have nothing to
                    // present, and UsesRoleCertificates stays true through FailedClosed.
                    FailedClosed = true;
                    HostServerCertificates.DefaultReceiverCertificate = () => null;
                    ManagedCertificateReferences.Resolver = _ => null;
                    HostHttpSysBindings.Start(null);
                    InitializationError = exception.Message +
                        " TLS listeners that use host certificates refuse connections until this is resolved.";
                    Log.Instance.Error(exception, "Managed certificate state could not be loaded; host TLS listeners fail closed until it is restored.");
                }
                else
                {
                    // Keeping the previous configuration disables the managed bindings instead of
                    // starting them empty, and FailedClosed is left as it was.
                    HostServerCertificates.DefaultReceiverCertificate = previousReceiverCertificate;
                    ManagedCertificateReferences.Resolver = previousReferenceResolver;
                    HostHttpSysBindings.Disable();
                    InitializationError = exception.Message + " The host is using its previous certificate configuration.";
                    Log.Instance.Error(exception, "Certificate management could not be initialized for the first time; the previous certificate configuration remains in use.");
                }
            }
        }
    }

    /// <summary>The certificate presented on this service's own listeners.</summary>
    internal static X509Certificate2 HostListenerCertificate() => Context?.Eligible[ServerCertificateRole.HostListener].Current();

    /// <summary>Applies the host listener's certificate and its presentation to the TLS options.</summary>
    internal static void PresentHostListenerCertificate(SslServerAuthenticationOptions options) =>
        ListenerCertificatePresentation.Apply(options, HostListenerCertificate,
            certificate => Context?.Imported.PresentationFor(certificate));

    /// <summary>The host certificate reference choices for the workflow designer.</summary>
    /// <remarks>
    /// These are the two host managed certificate-reference forms, described from the current authority state.
    /// </remarks>
    internal static IReadOnlyList<WorkflowDesignerCertificateItem> ManagedCertificateCatalogItems()
    {
        // With no context the designer gets no managed choices at all, rather than entries that
        // cannot resolve.
        if (Context is not {} context)
        {
            return Array.Empty<WorkflowDesignerCertificateItem>();
        }
        // Static, so the context is passed in explicitly; the description comes from the role's
        // recorded selection and its eligible certificate.
        static WorkflowDesignerCertificateItem Item(ServerCertificateRole role, string reference, bool server, HostCertificateContext context)
        {
            var description = ManagedReferenceCatalog.Describe(role, context.Roles.Selection(role), context.Eligible[role]);
            var certificate = description.Current;
            // A role with no current certificate shows an empty subject and issuer, MinValue
            // dates, no private key and IsExpired set, while FriendlyName carries the reason taken
            // from the description.
            return new WorkflowDesignerCertificateItem
            {
                Thumbprint = reference, IsManagedReference = true,
                DisplayName = description.Name,
                Subject = certificate?.Subject ?? string.Empty,
                Issuer = certificate?.Issuer ?? string.Empty,
                // The name alone does not say whether it resolves; surface the reason when it does not.
                FriendlyName = description.Problem ?? string.Empty,
                StoreLocation = "IntegrationHost", StoreName = "Managed",
                NotBefore = certificate?.NotBefore ?? DateTime.MinValue,
                NotAfter = certificate?.NotAfter ?? DateTime.MinValue,
                HasPrivateKey = certificate != null, IsExpired = certificate == null,
                IsServerAuthenticationCertificate = server, IsClientAuthenticationCertificate = !server,
            };
        }
        // The thumbprint field carries the reference form, so choosing an item stores the
        // reference rather than a real thumbprint; the receiver entry is marked for server
        // authentication and the client entry for client authentication.
        return new[]
        {
            Item(ServerCertificateRole.ReceiverServer, "soup-managed:server", server: true, context),
            Item(ServerCertificateRole.HttpClient, "soup-managed:client", server: false, context),
        };
    }

    /// <summary>
    /// Registers the host's own TLS listener with the component.
    /// </summary>
    internal static void RegisterHostListener(string hostUrl)
    {
        // Context is read once; nothing is registered without managed certificates or for a plain
        // HTTP address.
        var context = Context;
        if (context == null || !HttpHelpers.IsUrlSsl(hostUrl)) return;
        var address = HttpHelpers.GetIPAddress(hostUrl);
        // A wildcard bind is registered under its loopback equivalent; for example, :: becomes
        // ::1.
        var listener = new TlsListener(ConnectAddress(address), HttpHelpers.GetPortFromUrl(hostUrl), "localhost", "Integration Host listener " + hostUrl);
        // The new registration exists before the old one is exchanged out and disposed, so the
        // listener is never left unregistered, and a repeat call with the same URL replaces the
        // registration rather than adding a second.
        var existing = Interlocked.Exchange(ref hostListenerRegistration, context.Listeners.Register(ServerCertificateRole.HostListener, listener));
        existing?.Dispose();
        // The host listener's port is one of the outbound policy's local destinations, so the
        // policy is rebuilt after every registration.
        RefreshOutboundPolicy();
    }

    /// <summary>Stops certificate management when the service stops.</summary>
    internal static void Stop()
    {
        // Exchanging to null first means only one caller ever receives the registration to
        // dispose.
        var existing = Interlocked.Exchange(ref hostListenerRegistration, null);
        existing?.Dispose();
        // Bounded so that shutdown is not stalled.
        Task.Run(() => crlPublication.DisposeAsync().AsTask()).Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>Makes sure the current revocation list is published before listeners accept handshakes.</summary>
    internal static void PrepareRevocationPublication()
    {
        // Nothing is published when management is not running.
        if (Context == null) return;
        try
        {
            // Wait returns false after 30 seconds instead of throwing; the publication keeps
            // running, and when it finishes it overwrites CrlPublicationProblem with its own
            // result.
            if (!Task.Run(() => EnsureCrlPublicationAsync(DateTimeOffset.UtcNow)).Wait(TimeSpan.FromSeconds(30)))
            {
                CrlPublicationProblem = "The certificate revocation list was not published within 30 seconds of startup; it is retried.";
            }
        }
        catch (AggregateException exception)
        {
            // Faults from the task arrive wrapped in an AggregateException, and GetBaseException
            // reaches the original so the message names the real cause.
            CrlPublicationProblem = "The certificate revocation list could not be published at startup: " + exception.GetBaseException().Message;
        }
        // Also set when the publication completed in time but reported a problem of its own, which
        // is logged the same way.
        if (CrlPublicationProblem != null)
        {
            Log.Instance.Error("Revocation publication is not ready: " + CrlPublicationProblem);
        }
    }

    /// <summary>
    /// Publishes the current revocation list, records the ports it is served on, rebuilds the outbound policy and writes the
    /// authority's public copies.
    /// </summary>
    internal static async Task<CrlPublicationStatus> EnsureCrlPublicationAsync(DateTimeOffset now)
    {
        // The publication and the public export both use this snapshot; with no context the method
        // returns null.
        var context = Context;
        if (context == null) return null;
        var result = await crlPublication.EnsureAsync(context.Authority, now, CancellationToken.None).ConfigureAwait(false);
        CrlPublicationProblem = result.Problem;
        // Sorted ascending, so ports 8080 and 80 are reported as [80, 8080] on every call.
        ServingCrlPorts = crlPublication.ServingPorts.OrderBy(port => port).ToArray();
        RefreshOutboundPolicy();
        // Written after publication, so the exported files come from the authority's revocation
        // list as it stands after this call.
        ExportPublicTrust(context);
        return result.Status;
    }

    /// <summary>
    /// Writes the authority's root and its current revocation list under a path administrators point workstations at.
    /// </summary>
    /// <remarks>
    /// A refused write is recorded and shown rather than treated as success.
    /// </remarks>
    private static void ExportPublicTrust(HostCertificateContext context)
    {
        try
        {
            // The folder and its immediate parent are both checked below; a path that does not
            // exist yet is not a link, so the first export passes the check.
            var folder = PublicTrustDirectory;
            var parent = System.IO.Path.GetDirectoryName(folder);
            // Do not write through a link.
            if (IsLink(folder) || IsLink(parent))
            {
                PublicTrustProblem = "The public copy was not written: " + folder + " or its parent is a link.";
                Log.Instance.Warn(PublicTrustProblem);
                return;
            }
            // The directory is created only when missing; an existing folder keeps whatever
            // permissions it already has.
            if (!System.IO.Directory.Exists(folder))
            {
                if (OperatingSystem.IsWindows())
                {
                    var security = new DirectorySecurity();
                    // Protected with inherited rules dropped, so only the three rules below apply:
                    // full control for LocalSystem and Administrators, read and execute for Users,
                    // each inherited by subfolders and files.
                    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    foreach (var (sid, rights) in new[]
                    {
                        (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
                        (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
                        (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute),
                    })
                    {
                        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None, AccessControlType.Allow));
                    }
                    // Creating the directory with the security descriptor applies the rules as it
                    // is created rather than afterwards.
                    new System.IO.DirectoryInfo(folder).Create(security);
                }
                else
                {
                    // Elsewhere the folder gets the process's default permissions.
                    System.IO.Directory.CreateDirectory(folder);
                }
            }
            var id = context.Authority.InstallationId;
            // Both files share this base name; an installation id shorter than eight characters
            // throws here and is reported by the catch.
            var name = "IntegrationSoupHostAuthority-" + id[..8];
            // The root certificate object is disposed once its raw bytes are written.
            using (var root = context.Authority.CreateAuthorityCertificate())
                WritePublicFile(System.IO.Path.Combine(folder, name + ".cer"), root.RawData);
            var crl = context.Authority.CurrentCrl();
            // When there is no current revocation list, only the .cer file is written on this
            // pass.
            if (crl != null) WritePublicFile(System.IO.Path.Combine(folder, name + ".crl"), crl);
            // Cleared only after every write succeeded, so a problem from an earlier export stays
            // visible until a full export works.
            PublicTrustProblem = null;
        }
        catch (Exception exception)
        {
            // Any failure, including a refused write, sets PublicTrustProblem and is logged
            // without propagating to the publication that called this.
            PublicTrustProblem = "The public copy could not be written to " + PublicTrustDirectory + ": " + exception.Message;
            Log.Instance.Error(exception, "The public certificate authority files could not be written.");
        }
    }

    /// <summary>
    /// Whether a path is an existing directory that is a link.
    /// </summary>
    private static bool IsLink(string path)
    {
        var info = new System.IO.DirectoryInfo(path);
        // A missing directory reports false; a link is recognized either by a link target or by
        // the reparse-point attribute.
        return info.Exists && (info.LinkTarget != null || info.Attributes.HasFlag(System.IO.FileAttributes.ReparsePoint));
    }

    /// <summary>
    /// Writes a public copy of certificate material.
    /// </summary>
    private static void WritePublicFile(string path, byte[] content) => PublicCertificateFile.Write(path, content);

    /// <summary>
    /// Validates a candidate against the shared lifecycle assessment, naming every reason it cannot be used.
    /// </summary>
    internal static IReadOnlyList<string> ValidateCandidate(InstallationCertificateAuthority authority,
        ImportedCertificateStore imported, RoleSelection selection, X509Certificate2 certificate) =>
        AssessRole(authority, imported, selection, certificate).Problems;

    /// <summary>
    /// Assesses a candidate with the authority's identities, trust anchor, revocations and distrusted authorities, plus the
    /// imported chain when the selection comes from the imported store.
    /// </summary>
    internal static ServerCertificateAssessment AssessRole(InstallationCertificateAuthority authority,
        ImportedCertificateStore imported, RoleSelection selection, X509Certificate2 certificate)
    {
        // Intermediates are supplied only for a selection from the imported organisation store
        // that carries a thumbprint; any other selection, or a null store, is assessed with none.
        var intermediates = imported != null && selection.Source == ServerCertificateSource.OrganisationStore
            && !string.IsNullOrWhiteSpace(selection.StoreThumbprint)
            ? imported.ChainFor(selection.StoreThumbprint)
            : Array.Empty<X509Certificate2>();
        try
        {
            return ServerCertificateValidation.Assess(
                selection, certificate, authority.ServiceIdentities, authority.TrustAnchor, authority.IsRecordedRevoked,
                distrustedAuthorities: authority.DistrustedAuthorities, intermediates: intermediates);
        }
        finally
        {
            // Disposed whether Assess returns or throws, so the intermediates live only for this
            // one assessment.
            foreach (var intermediate in intermediates) intermediate.Dispose();
        }
    }

    /// <summary>Opens and validates the stored state and builds the certificate context.</summary>
    private static HostCertificateContext Create(string hostUrl)
    {
        // Same directory that RestoreAuthority opens when no files are cached.
        var files = new ProtectedCertificateStateFiles(AdminSecurityService.SecurityDirectoryPath, null);
        stateFiles = files;
        // Waits up to ten seconds for ownership of the state files.
        var owner = files.AcquireOwnerLease(TimeSpan.FromSeconds(10));
        // The previous lease, if any, is released only after the new one is held.
        var staleOwner = Interlocked.Exchange(ref ownerLease, owner);
        staleOwner?.Dispose();
        // The identity factory is deferred: the proposal from the host URL, machine name and fully
        // qualified name is built only if Open calls it, and its notes are logged as warnings.
        return Build(files, () =>
        {
            var proposal = ServiceIdentityProposal.FromHostUrl(hostUrl, Environment.MachineName, FullyQualifiedName());
            foreach (var note in proposal.Notes) Log.Instance.Warn("Certificate identities: " + note);
            return proposal.Identities;
        }, new TlsListenerRegistry(), new OutboundObservationTracker(4096));
    }

    /// <summary>
    /// A factory keyed by the installation id that the callee supplies, so the protector always
    /// matches the authority being opened, restored or replaced.
    /// </summary>
    private static Func<string, ICertificateKeyProtector> ProtectorFor(ICertificateStateFiles files) =>
        installationId => CertificateKeyProtection.ForCurrentPlatform(files, installationId);

    private static HostCertificateContext Build(ICertificateStateFiles files, Func<IReadOnlyList<CertificateServiceIdentity>> newIdentities,
        TlsListenerRegistry listeners, OutboundObservationTracker observations)
    {
        // The imported store's protector uses the fixed ImportedKeyContext name rather than an
        // installation id.
        var imported = new ImportedCertificateStore(files, CertificateKeyProtection.ForCurrentPlatform(files, ImportedKeyContext));
        // Windows takes server certificates from the machine store; elsewhere the imported store
        // serves as the server store.
        IServerCertificateStore serverStore = OperatingSystem.IsWindows() ? new WindowsMachineCertificateStore() : imported;
        var management = CertificateInstallation.Open(files, ProtectorFor(files), serverStore,
            SharedSettings.DefaultSSLCertificateThumbprint,
            newIdentities: newIdentities);
        var authority = management.Authority;
        // One eligible holder per value of the role enum, so indexing Eligible by any role always
        // finds an entry.
        var eligible = Enum.GetValues<ServerCertificateRole>().ToDictionary(role => role, role => new EligibleManagedCertificate(role));

        // Declared first so the refreshEligibility lambda can capture the variable; by the time
        // the lambda runs, the variable holds the assigned activator.
        ServerCertificateActivator activator = null;
        activator = new ServerCertificateActivator(management.Roles, listeners,
            validate: (selection, certificate) => ValidateCandidate(authority, imported, selection, certificate),
            isRecordedRevoked: authority.IsRecordedRevoked,
            refreshEligibility: role => eligible[role].Refresh(management.Roles, activator));

        // Listeners and observations come from the caller, so a rebuilt context can keep the
        // previous registrations and tracker.
        return new HostCertificateContext(files, authority, management.Protector, management.Roles, listeners, activator, new(files), observations, eligible)
        {
            // Windows keeps intermediates in the machine store; elsewhere the imported intermediates are cached for this process.
            Imported = imported,
            IntermediateCache = OperatingSystem.IsWindows() ? null : ImportedIntermediateCache.ForCurrentProcess(files),
        };
    }

    /// <summary>
    /// Replaces the installation authority: issues a new root, rebuilds the certificate context, withdraws every certificate
    /// from the old authority and reissues the host roles from the new one.
    /// </summary>
    /// <remarks>
    /// Every computer that trusted the old root must stop trusting it and trust the new one after comparing its fingerprint.
    /// </remarks>
    internal static async Task<string> ReplaceAuthorityAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        HostCertificateContext replacement;
        lock (Gate)
        {
            // Replacement needs a running context, which supplies the files plus the listener and
            // observation holders carried into the new context.
            var existing = Context ?? throw new InvalidOperationException("Certificate management is not active.");
            // The last point where cancelling leaves the authority untouched; the next step
            // replaces it on disk.
            cancellation.ThrowIfCancellationRequested();
            // Any failure to replace or reopen the authority makes host TLS fail closed.
            try
            {
                // The identity factory given to Build below throws, so an authority that asks for
                // new identities after replacement counts as a failed reopen.
                InstallationCertificateAuthority.Replace(existing.Files, ProtectorFor(existing.Files));
                // Replace the whole process view so nothing keeps using anything produced from the old authority.
                replacement = Build(existing.Files, () => throw new InvalidOperationException("The replaced authority could not be loaded."), existing.Listeners, existing.OutboundObservations);
            }
            catch (Exception exception)
            {
                // The same fail-closed state as a failed start that cannot keep the previous
                // configuration, except that the evaluator is made unavailable outright and the
                // message asks for a restart.
                Context = null;
                FailedClosed = true;
                HostServerCertificates.DefaultReceiverCertificate = () => null;
                ManagedCertificateReferences.Resolver = _ => null;
                HostHttpSysBindings.Start(null);
                OutboundTlsTrust.Evaluator = TlsTrustEvaluator.Unavailable("the installation authority replacement did not complete");
                OutboundPolicyProblem = "The installation authority replacement did not complete (" + exception.Message +
                    "). Until the service is restarted and loads the certificate state, every outbound TLS connection is refused.";
                // Kept apart from OutboundPolicyProblem so refreshing the outbound policy cannot clear it.
                InitializationError = OutboundPolicyProblem + " TLS listeners that use host certificates refuse connections until then.";
                Log.Instance.Error(exception, "The installation authority replacement did not complete; host TLS fails closed until the service is restarted.");
                HostCertificateMonitor.RequestRefresh();
                // Rethrown only after the fail-closed state is in place, so the caller sees the
                // original failure.
                throw;
            }
            // Published under the lock before the policy is rebuilt, so RefreshOutboundPolicy uses
            // the new authority's trust anchor.
            Context = replacement;
            RefreshOutboundPolicy();
        }
        // Nothing from the old authority remains eligible before the new one is presented.
        foreach (var managed in replacement.Eligible.Values) managed.Withdraw("The installation authority was replaced.");
        // The bindings are withdrawn and awaited after the eligible certificates, and before
        // anything is reissued.
        await HostHttpSysBindings.WithdrawNowAsync("the installation authority was replaced", cancellation).ConfigureAwait(false);
        // Each result line goes into both the log entry and the returned message.
        var results = await ReissueFromReplacedAuthorityAsync(replacement, cancellation).ConfigureAwait(false);
        // Runs only after the reissue, so the roles withdrawn above become eligible again with
        // certificates from the new authority.
        RefreshEligibility();
        // A new authority starts a new revocation list, so its publication status cannot be carried across the replacement.
        await EnsureCrlPublicationAsync(DateTimeOffset.UtcNow).ConfigureAwait(false);
        // Requested last, after publication, so the refreshed state includes the new revocation
        // status.
        HostCertificateMonitor.RequestRefresh();
        Log.Instance.Warn("The installation certificate authority was replaced. " + string.Join(" ", results));
        return "The authority was replaced. " + string.Join(" ", results) +
            " Remove the old root from every computer that trusted it and trust the new root after comparing its fingerprint.";
    }

    /// <summary>
    /// Reissues the host roles for the current authority and rebuilds the outbound policy.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ReissueFromReplacedAuthorityAsync(HostCertificateContext context, CancellationToken cancellation)
    {
        // Wraps the context's authority, protector and roles for the shared reissue routine, which
        // runs both at startup and after a replacement.
        var results = await CertificateInstallation.ReissueForCurrentAuthorityAsync(new CertificateManagement(context.Authority, context.Protector, context.Roles),
            context.Activator, cancellation: cancellation).ConfigureAwait(false);
        // Rebuilt before returning, so both callers get a policy built after the reissue.
        RefreshOutboundPolicy();
        return results;
    }

    /// <summary>
    /// Refreshes every role's eligible certificate, and withdraws the certificate of a role that cannot be validated.
    /// </summary>
    internal static void RefreshEligibility()
    {
        var context = Context;
        if (context == null) return;
        // Each role is refreshed in its own try, so one role that cannot be validated is withdrawn
        // without stopping the others.
        foreach (var (role, managed) in context.Eligible)
        {
            try
            {
                managed.Refresh(context.Roles, context.Activator);
            }
            catch (Exception exception)
            {
                // Withdrawn with the reason, so the role presents nothing rather than an
                // unvalidated certificate.
                managed.Withdraw("The certificate could not be validated: " + exception.Message);
                Log.Instance.Error(exception, $"The {role} certificate could not be validated; it is not used until it can be.");
            }
        }
    }

    /// <summary>
    /// Rewrites the cache of imported client certificates' intermediate certificates and states whether it is current.
    /// Call after anything that changes imported client certificates.
    /// </summary>
    internal static IntermediateCacheStatus SynchronizeIntermediates()
    {
        var context = Context;
        // Returns null when there is no context, and on Windows, where Build creates no cache.
        if (context?.IntermediateCache is not { } cache) return null;
        // Starts empty so the finally can dispose safely when the read throws before anything is
        // returned.
        var intermediates = Array.Empty<X509Certificate2>();
        try
        {
            // Read with the authority's recorded revocations and distrusted authorities.
            intermediates = context.Imported.ClientChainIntermediates(context.Authority.IsRecordedRevoked, context.Authority.DistrustedAuthorities);
            var status = cache.Synchronize(intermediates);
            // The state is compared as an exact string.
            if (status.State == "Unavailable")
            {
                // The certificates can still be imported and used directly through the binding; only their issuing
                // authorities could not be cached, so a peer that does not send them may still refuse the handshake.
                Log.Instance.Warn("Imported client certificates' issuing authorities: " + status.Detail);
            }
            return status;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException
            or System.Security.Cryptography.CryptographicException or JsonException or FormatException)
        {
            // Only read and parse failures of the listed kinds become an unavailable cache; any
            // other exception propagates to the caller.
            Log.Instance.Error(exception, "The imported certificates could not be read to update the intermediate cache.");
            return cache.MarkUnavailable("HTTP, SOAP and OAuth requests may send imported client certificates without their issuing authorities, because the imported certificates could not be read (" + exception.Message + ").");
        }
        finally
        {
            // Disposed on every path, including a failed read, where the array is still empty.
            foreach (var intermediate in intermediates) intermediate.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds and installs the outbound certificate policy from the authority and the current listener registrations.
    /// Returns whether it could be rebuilt.
    /// </summary>
    /// <remarks>
    /// Until it can be rebuilt every outbound TLS connection is refused: trust that cannot be computed is no trust.
    /// </remarks>
    internal static bool RefreshOutboundPolicy()
    {
        var context = Context;
        // With no context there is nothing to rebuild, so this reports success and leaves any
        // evaluator set elsewhere in place.
        if (context == null) return true;
        try
        {
            var destinations = new List<TlsEndpoint>();
            // For example, two service identities, a host listener on 8443 and receivers on 443
            // and 8443 give 2 × 3 = 6 endpoints; host listener ones use the web-service transport
            // and receiver ones the HTTPS client transport.
            foreach (var identity in context.Authority.ServiceIdentities)
            {
                // Every port this host listens on with the host listener and receiver roles, for each service identity.
                foreach (var listener in context.Listeners.ListenersFor(ServerCertificateRole.HostListener))
                    destinations.Add(TlsEndpoint.Create(TlsTransport.WebService, identity.Name, listener.Port));
                foreach (var listener in context.Listeners.ListenersFor(ServerCertificateRole.ReceiverServer))
                    destinations.Add(TlsEndpoint.Create(TlsTransport.HttpsClient, identity.Name, listener.Port));
            }
            // Distinct removes repeated endpoints under the endpoint type's own equality before
            // the evaluator is built.
            OutboundTlsTrust.Evaluator = context.OutboundTrust.BuildEvaluator(
                context.Authority.TrustAnchor, destinations.Distinct(), out var unusable);
            if (unusable != null)
            {
                // The policy is refused rather than half-applied.
                throw new InvalidDataException(unusable);
            }
            // Cleared only after the new evaluator is installed and reported usable.
            OutboundPolicyProblem = null;
            // On the first success after a failure the monitor is asked to refresh, so the cleared
            // problem disappears from view; repeated successes request nothing.
            if (Interlocked.Exchange(ref outboundPolicyFailing, 0) == 1)
            {
                HostCertificateMonitor.RequestRefresh();
            }
            return true;
        }
        catch (Exception exception)
        {
            // The evaluator that refuses everything is installed before the problem is recorded,
            // so a failed rebuild never leaves the previous policy in force.
            OutboundTlsTrust.Evaluator = TlsTrustEvaluator.Unavailable("the outbound certificate trust could not be read");
            // Name the consequence, because it is what someone needs to see: outbound work stops until this resolves.
            OutboundPolicyProblem = "The outbound certificate trust could not be read (" + exception.Message +
                "). Until it can, every outbound TLS connection is refused. Restore the certificate state from a verified backup or correct its permissions.";
            // Log and request a refresh only when the policy starts failing.
            if (Interlocked.Exchange(ref outboundPolicyFailing, 1) == 0)
            {
                Log.Instance.Error(exception, "The outbound certificate policy could not be rebuilt; outbound TLS connections are refused until it is.");
                HostCertificateMonitor.RequestRefresh();
            }
            return false;
        }
    }

    /// <summary>The address this machine connects to itself on, for a listener registration.</summary>
    private static string ConnectAddress(IPAddress address) => address.Equals(IPAddress.Any) ? "127.0.0.1"
        : address.Equals(IPAddress.IPv6Any) ? "::1" : address.ToString();

    /// <summary>The machine's fully qualified name, or nothing when the name cannot be determined.</summary>
    private static string FullyQualifiedName()
    {
        try
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // For example, host srv01 in domain corp.local gives srv01.corp.local; a blank domain
            // yields null rather than a host name with a trailing dot.
            return string.IsNullOrWhiteSpace(properties.DomainName) ? null : properties.HostName + "." + properties.DomainName;
        }
        catch (NetworkInformationException)
        {
            // Unreadable network properties are treated the same as having no domain.
            return null;
        }
    }
}
