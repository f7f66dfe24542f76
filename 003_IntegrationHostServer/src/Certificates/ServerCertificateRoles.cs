/*
 * The host's certificate roles: which certificate the host listener, the default receiver
 * certificate and the managed client certificate use, the managed certificates issued for them,
 * and a journal of every change. An activation records the new selection with a Pending journal
 * before anything presents it, so a restart in the middle is resolved on the next check. After the
 * switch, live TLS handshakes with the listeners registered for the role confirm what they present.
 * The eligible holders are what the running host presents; a role that cannot be validated is
 * withdrawn there and presents nothing.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IntegrationHost.Certificates.Lifecycle.Authority;
using IntegrationHost.Certificates.Lifecycle.Storage;

namespace IntegrationHost.Certificates.Lifecycle.Roles;

internal enum ServerCertificateRole
{
    /// <summary>The Integration Host listener (web interface and API).</summary>
    HostListener,
    /// <summary>The default certificate of TLS receivers.</summary>
    ReceiverServer,
    /// <summary>The managed client-authentication certificate of workflow senders.</summary>
    HttpClient
}

internal enum ServerCertificateSource
{
    /// <summary>Issued by this installation's authority.</summary>
    ManagedInstallation,
    /// <summary>An organisation certificate by thumbprint (machine store on Windows, imported elsewhere).</summary>
    OrganisationStore,
    /// <summary>The default certificate the host used before certificate management.</summary>
    IntegrationHostDefault
}

internal enum ActivationPhase
{
    Pending,
    Verified,
    RestartRequired,
    RolledBack
}

internal sealed record RoleSelection
{
    public ServerCertificateRole Role { get; init; }
    public ServerCertificateSource Source { get; init; }
    public string? StoreThumbprint { get; init; }
    public string? ManagedSha256 { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public string Reason { get; init; } = "";
}

internal sealed record ActivationJournal
{
    public ServerCertificateRole Role { get; init; }
    public ActivationPhase Phase { get; init; }
    public string Detail { get; init; } = "";
    public RoleSelection Selection { get; init; } = new();
    public RoleSelection? Previous { get; init; }
    public DateTimeOffset RecordedUtc { get; init; }
}

/// <summary>A TLS listener of this host that presents a role's certificate.</summary>
internal sealed record TlsListener(string Address, int Port, string HostName, string Description);

internal sealed record LiveVerification(TlsListener Listener, bool Matched, string? PresentedSha256, string? Problem);

internal static class ServerCertificateRoleExtensions
{
    internal static ManagedCertificateUsage Usage(this ServerCertificateRole role)
        => role == ServerCertificateRole.HttpClient ? ManagedCertificateUsage.ClientOnly : ManagedCertificateUsage.ServerOnly;
}

/// <summary>The listeners that present each role's certificate.</summary>
internal sealed class TlsListenerRegistry
{
    private readonly List<(ServerCertificateRole Role, TlsListener Listener)> registered = [];

    internal IDisposable Register(ServerCertificateRole role, TlsListener listener)
    {
        var entry = (role, listener);
        lock (registered) registered.Add(entry);
        return new Registration(() => { lock (registered) registered.Remove(entry); });
    }

    internal IReadOnlyList<TlsListener> ListenersFor(ServerCertificateRole role)
    {
        lock (registered) return [.. registered.Where(entry => entry.Role == role).Select(entry => entry.Listener)];
    }

    private sealed class Registration(Action remove) : IDisposable
    {
        private Action? remove = remove;

        public void Dispose() => Interlocked.Exchange(ref remove, null)?.Invoke();
    }
}

/// <summary>The role selections, managed certificates and activation journal, kept in roles.json.</summary>
internal sealed class ServerCertificateRoles
{
    private const string StateFile = "roles.json";
    private const int HistoryLimit = 50;
    private readonly ICertificateStateFiles files;
    private readonly ICertificateKeyProtector protector;
    private readonly IServerCertificateStore serverStore;
    private readonly string? legacyDefaultThumbprint;
    private readonly object gate = new();
    private RolesState state;

    internal sealed class RolesState
    {
        public Dictionary<ServerCertificateRole, RoleSelection> Selections { get; set; } = [];
        public List<ActivationJournal> History { get; set; } = [];
        public List<ManagedServerCertificate> Managed { get; set; } = [];
    }

    private ServerCertificateRoles(ICertificateStateFiles files, ICertificateKeyProtector protector, IServerCertificateStore serverStore, string? legacyDefaultThumbprint, RolesState state)
    {
        this.files = files;
        this.protector = protector;
        this.serverStore = serverStore;
        this.legacyDefaultThumbprint = string.IsNullOrWhiteSpace(legacyDefaultThumbprint) ? null : legacyDefaultThumbprint.Trim();
        this.state = state;
    }

    /// <summary>Why the stored selections could not be used, or null.</summary>
    internal string? StateProblem { get; private set; }

    /// <summary>
    /// Opens the selections. On first use the listener and receiver roles keep the existing default certificate when
    /// it is found with its key (until an administrator switches), and every other role waits for a managed certificate.
    /// </summary>
    internal static ServerCertificateRoles Open(ICertificateStateFiles files, ICertificateKeyProtector protector, IServerCertificateStore serverStore, string? legacyDefaultThumbprint)
    {
        var roles = new ServerCertificateRoles(files, protector, serverStore, legacyDefaultThumbprint, new RolesState());
        roles.Refresh();
        return roles;
    }

    /// <summary>Re-reads the stored selections; a damaged file keeps the selections in memory and sets <see cref="StateProblem"/>.</summary>
    internal void Refresh()
    {
        lock (gate)
        {
            try
            {
                RolesState? stored = files.ReadJson<RolesState>(StateFile);
                StateProblem = null;
                if (stored is null)
                {
                    stored = new RolesState();
                    bool legacyFound;
                    using (X509Certificate2? legacy = legacyDefaultThumbprint is null ? null : serverStore.FindWithPrivateKey(legacyDefaultThumbprint)) legacyFound = legacy != null;
                    foreach (ServerCertificateRole role in Enum.GetValues<ServerCertificateRole>())
                        stored.Selections[role] = new RoleSelection
                        {
                            Role = role,
                            Source = legacyFound && role != ServerCertificateRole.HttpClient ? ServerCertificateSource.IntegrationHostDefault : ServerCertificateSource.ManagedInstallation,
                            UpdatedUtc = DateTimeOffset.UtcNow,
                            Reason = "Initial selection when certificate management started."
                        };
                    files.WriteJson(StateFile, stored);
                }
                state = stored;
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                StateProblem = "The certificate role selections could not be read (" + exception.Message + "); the selections loaded earlier stay in use.";
            }
        }
    }

    internal RoleSelection Selection(ServerCertificateRole role)
    {
        lock (gate)
            return state.Selections.TryGetValue(role, out RoleSelection? selection) ? selection
                : new RoleSelection { Role = role, Source = ServerCertificateSource.ManagedInstallation, Reason = "No selection was recorded." };
    }

    /// <summary>The journal, newest first.</summary>
    internal IReadOnlyList<ActivationJournal> History
    {
        get { lock (gate) return [.. state.History]; }
    }

    internal ManagedServerCertificate? FindManaged(string certificateSha256)
    {
        lock (gate) return state.Managed.FirstOrDefault(managed => managed.CertificateSha256 == certificateSha256);
    }

    /// <summary>Loads the selected certificate with its private key.</summary>
    internal bool TryLoad(RoleSelection selection, out X509Certificate2? certificate, out string? problem)
    {
        certificate = null;
        problem = null;
        try
        {
            switch (selection.Source)
            {
                case ServerCertificateSource.ManagedInstallation:
                    ManagedServerCertificate? managed = selection.ManagedSha256 is { } sha ? FindManaged(sha) : null;
                    if (managed is null) problem = "No managed certificate has been issued for this role yet.";
                    else certificate = managed.Load(protector);
                    break;
                case ServerCertificateSource.OrganisationStore:
                    certificate = serverStore.FindWithPrivateKey(selection.StoreThumbprint ?? "");
                    if (certificate is null) problem = $"No certificate with the thumbprint {selection.StoreThumbprint} and its private key was found.";
                    break;
                default:
                    certificate = legacyDefaultThumbprint is null ? null : serverStore.FindWithPrivateKey(legacyDefaultThumbprint);
                    if (certificate is null) problem = legacyDefaultThumbprint is null ? "No default certificate is configured." : $"The default certificate {legacyDefaultThumbprint} was not found with its private key.";
                    break;
            }
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException or IOException or UnauthorizedAccessException)
        {
            problem = "The certificate could not be loaded: " + exception.Message;
        }
        return certificate != null;
    }

    internal X509Certificate2? Current(ServerCertificateRole role) => TryLoad(Selection(role), out X509Certificate2? certificate, out _) ? certificate : null;

    /// <summary>Stores a newly issued managed certificate and returns the selection that would use it (not active yet).</summary>
    internal RoleSelection AddManaged(ServerCertificateRole role, ManagedServerCertificate certificate, string reason)
    {
        Change(current =>
        {
            current.Managed.RemoveAll(item => item.CertificateSha256 == certificate.CertificateSha256);
            current.Managed.Add(certificate);
        });
        return new RoleSelection { Role = role, Source = ServerCertificateSource.ManagedInstallation, ManagedSha256 = certificate.CertificateSha256, UpdatedUtc = DateTimeOffset.UtcNow, Reason = reason };
    }

    /// <summary>Makes a selection current and records the journal entry with it, in one write.</summary>
    internal void Apply(RoleSelection selection, ActivationJournal journal) => Change(current =>
    {
        current.Selections[selection.Role] = selection;
        current.History.Insert(0, journal);
        if (current.History.Count > HistoryLimit) current.History.RemoveRange(HistoryLimit, current.History.Count - HistoryLimit);
        // Managed certificates no selection uses any more are kept only until they expire.
        var used = current.Selections.Values.Select(item => item.ManagedSha256).ToHashSet();
        current.Managed.RemoveAll(item => !used.Contains(item.CertificateSha256) && item.NotAfterUtc < DateTimeOffset.UtcNow);
    });

    /// <summary>Marks a change that waited for a restart as confirmed.</summary>
    internal void ConfirmUnverified(ServerCertificateRole role, string detail)
    {
        ActivationJournal? newest = History.FirstOrDefault(journal => journal.Role == role);
        if (newest?.Phase != ActivationPhase.RestartRequired) return;
        Apply(Selection(role), newest with { Phase = ActivationPhase.Verified, Detail = detail, RecordedUtc = DateTimeOffset.UtcNow });
    }

    private void Change(Action<RolesState> change)
    {
        lock (gate)
        {
            change(state);
            files.WriteJson(StateFile, state);
        }
    }
}

/// <summary>Switches a role to a new certificate and confirms what its listeners present.</summary>
internal sealed class ServerCertificateActivator(ServerCertificateRoles roles, TlsListenerRegistry listeners,
    Func<RoleSelection, X509Certificate2, IReadOnlyList<string>> validate, Func<X509Certificate2, bool> isRecordedRevoked,
    Action<ServerCertificateRole> refreshEligibility)
{
    private readonly SemaphoreSlim serial = new(1, 1);

    internal async Task<ActivationJournal> ActivateAsync(RoleSelection selection, CancellationToken cancellation)
    {
        await serial.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (!roles.TryLoad(selection, out X509Certificate2? certificate, out string? problem))
                throw new CertificateActivationException(problem ?? "The certificate could not be loaded.");
            using (certificate)
            {
                IReadOnlyList<string> problems = Check(selection, certificate!);
                if (problems.Count > 0) throw new CertificateActivationException("The certificate cannot be used: " + string.Join(" ", problems));
            }
            RoleSelection previous = roles.Selection(selection.Role);
            roles.Apply(selection, new ActivationJournal { Role = selection.Role, Phase = ActivationPhase.Pending, Detail = selection.Reason, Selection = selection, Previous = previous, RecordedUtc = DateTimeOffset.UtcNow });
            return await ConcludeAsync(selection, previous, cancellation).ConfigureAwait(false);
        }
        finally { serial.Release(); }
    }

    /// <summary>Resolves an activation a restart interrupted: it is confirmed when its certificate still loads, otherwise rolled back.</summary>
    internal async Task<ActivationJournal?> RecoverAsync(CancellationToken cancellation)
    {
        ActivationJournal? resolved = null;
        foreach (ServerCertificateRole role in Enum.GetValues<ServerCertificateRole>())
        {
            ActivationJournal? newest = roles.History.FirstOrDefault(journal => journal.Role == role);
            if (newest?.Phase != ActivationPhase.Pending) continue;
            await serial.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                bool usable = roles.TryLoad(newest.Selection, out X509Certificate2? certificate, out string? problem) && Check(newest.Selection, certificate!).Count == 0;
                certificate?.Dispose();
                if (usable || newest.Previous is null) resolved = await ConcludeAsync(newest.Selection, newest.Previous, cancellation).ConfigureAwait(false);
                else
                {
                    resolved = newest with { Phase = ActivationPhase.RolledBack, Detail = "The new certificate could not be used after the restart (" + problem + "); the previous selection was restored.", RecordedUtc = DateTimeOffset.UtcNow };
                    roles.Apply(newest.Previous, resolved);
                    refreshEligibility(role);
                }
            }
            finally { serial.Release(); }
        }
        return resolved;
    }

    private async Task<ActivationJournal> ConcludeAsync(RoleSelection selection, RoleSelection? previous, CancellationToken cancellation)
    {
        refreshEligibility(selection.Role);
        IReadOnlyList<LiveVerification> live = await VerifyLiveAsync(selection.Role, cancellation).ConfigureAwait(false);
        string[] stale = [.. live.Where(result => !result.Matched).Select(result => result.Listener.Description + (result.Problem is { } problem ? " (" + problem + ")" : ""))];
        var journal = new ActivationJournal
        {
            Role = selection.Role,
            Selection = selection,
            Previous = previous,
            RecordedUtc = DateTimeOffset.UtcNow,
            Phase = stale.Length == 0 ? ActivationPhase.Verified : ActivationPhase.RestartRequired,
            Detail = live.Count == 0 ? "In use for new connections; no listener of this role runs now to check it live."
                : stale.Length == 0 ? "Confirmed by a live handshake on " + string.Join(", ", live.Select(result => result.Listener.Description)) + "."
                : "Not yet presented by " + string.Join(", ", stale) + "; it is presented after those listeners restart."
        };
        roles.Apply(selection, journal);
        return journal;
    }

    /// <summary>Why the role cannot present or use the selected certificate's key.</summary>
    internal IReadOnlyList<string> Usability(RoleSelection selection)
    {
        if (!roles.TryLoad(selection, out X509Certificate2? certificate, out string? problem)) return [problem ?? "The certificate could not be loaded."];
        using (certificate)
        {
            try
            {
                byte[] probe = "IntegrationHost key check"u8.ToArray();
                if (certificate!.GetRSAPrivateKey() is { } rsa) using (rsa) rsa.SignData(probe, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                else if (certificate.GetECDsaPrivateKey() is { } ecdsa) using (ecdsa) ecdsa.SignData(probe, HashAlgorithmName.SHA256);
                else return ["Its private key is not an RSA or ECDSA key this host can use."];
                return [];
            }
            catch (CryptographicException exception) { return ["Its private key cannot be used by this service: " + exception.Message]; }
        }
    }

    /// <summary>Validation plus this installation's own revocations.</summary>
    internal IReadOnlyList<string> Check(RoleSelection selection, X509Certificate2 certificate)
        => isRecordedRevoked(certificate) ? ["It was revoked by this installation.", .. validate(selection, certificate)] : validate(selection, certificate);

    /// <summary>Connects to every listener of the role and compares the certificate it presents with the selected one.</summary>
    internal async Task<IReadOnlyList<LiveVerification>> VerifyLiveAsync(ServerCertificateRole role, CancellationToken cancellation)
    {
        string? expected;
        using (X509Certificate2? current = roles.Current(role)) expected = current is null ? null : CertificateNames.Sha256(current.RawData);
        var results = new List<LiveVerification>();
        foreach (TlsListener listener in listeners.ListenersFor(role))
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                using var client = new TcpClient();
                await client.ConnectAsync(listener.Address, listener.Port, timeout.Token).ConfigureAwait(false);
                using var tls = new SslStream(client.GetStream(), false, (_, _, _, _) => true);
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = listener.HostName }, timeout.Token).ConfigureAwait(false);
                string? presented = tls.RemoteCertificate is { } remote ? CertificateNames.Sha256(remote.GetRawCertData()) : null;
                results.Add(new LiveVerification(listener, presented != null && presented == expected, presented, presented is null ? "it presented no certificate" : null));
            }
            catch (Exception exception) when (exception is SocketException or IOException or OperationCanceledException or System.Security.Authentication.AuthenticationException && !cancellation.IsCancellationRequested)
            {
                results.Add(new LiveVerification(listener, false, null, "it could not be reached: " + exception.Message));
            }
        }
        return results;
    }
}

/// <summary>The certificate a role presents now, or nothing and why.</summary>
internal sealed class EligibleManagedCertificate(ServerCertificateRole role)
{
    private X509Certificate2? current;

    internal ServerCertificateRole Role { get; } = role;

    internal string? Problem { get; private set; } = "The certificate has not been validated yet.";

    internal X509Certificate2? Current() => Volatile.Read(ref current);

    internal void Withdraw(string reason)
    {
        Volatile.Write(ref current, null);
        Problem = reason;
    }

    /// <summary>Loads and validates the role's selected certificate; throws, leaving the previous state, when it cannot be used.</summary>
    internal void Refresh(ServerCertificateRoles roles, ServerCertificateActivator activator)
    {
        RoleSelection selection = roles.Selection(Role);
        if (!roles.TryLoad(selection, out X509Certificate2? loaded, out string? problem)) throw new InvalidOperationException(problem);
        IReadOnlyList<string> problems = activator.Check(selection, loaded!);
        if (problems.Count > 0)
        {
            loaded!.Dispose();
            throw new InvalidOperationException(string.Join(" ", problems));
        }
        if (Current() is { } previous && previous.Thumbprint == loaded!.Thumbprint) loaded.Dispose();
        // A replaced certificate is not disposed: handshakes under way may still hold it.
        else Volatile.Write(ref current, loaded);
        Problem = null;
    }
}

internal sealed record ManagedReferenceDescription(string Name, string? Problem, X509Certificate2? Current);

/// <summary>Describes the host's managed certificate references for the workflow designer.</summary>
internal static class ManagedReferenceCatalog
{
    internal static ManagedReferenceDescription Describe(ServerCertificateRole role, RoleSelection selection, EligibleManagedCertificate eligible)
    {
        string source = selection.Source switch
        {
            ServerCertificateSource.ManagedInstallation => "issued by this installation",
            ServerCertificateSource.OrganisationStore => "organisation certificate " + selection.StoreThumbprint,
            _ => "the existing default certificate"
        };
        string name = (role == ServerCertificateRole.HttpClient ? "Host managed client certificate" : "Host managed server certificate") + " (" + source + ")";
        X509Certificate2? certificate = eligible.Current();
        return new ManagedReferenceDescription(name, certificate is null ? eligible.Problem ?? "No certificate is available for this role." : null, certificate);
    }
}
