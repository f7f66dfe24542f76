/*
 * Runs one publication pass at a time. Each pass re-signs the authority's revocation list when it
 * is due, then builds a path-to-bytes map of the current list and every readable final list of a
 * replaced authority, and swaps that map in. It then starts and stops per-port listeners to match
 * the union of advertised ports. Every listener consults the same map through CrlForPath, so each
 * port serves every list and the ports decide only where listening happens. Each port is then read
 * back over loopback, an organisation-hosted location is read through the proxy, and problems are
 * gathered as sentences rather than thrown.
 */
using IntegrationHost.Certificates.Lifecycle.Authority;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IntegrationHost.Server;

/// <summary>
/// Keeps the installation's revocation list current and served, so that
/// certificates replaced manually can be revoked: publishes it when it is within
/// two days of its expiry or when something revoked is missing from it, and serves
/// it over plain HTTP on every port it is advertised on.
///
/// The final revocation lists of replaced authorities are served at the same
/// places, on the ports they were advertised on.
///
/// One listener is run per port. The set of lists being served is replaced whole,
/// so the request handlers read it without the lock.
/// </summary>
sealed class CrlPublication : IAsyncDisposable
{
    /// <summary>How long a signed list is valid for.</summary>
    internal static readonly TimeSpan Validity = TimeSpan.FromDays(7);

    /// <summary>How close to its expiry a list may be before it is re-signed.</summary>
    internal static readonly TimeSpan RefreshBefore = TimeSpan.FromDays(2);

    /// <summary>One listener per port.</summary>
    readonly Dictionary<int, CrlPublicationServer> servers = [];

    /// <summary>Serialises publication passes; reads of the routes are freely concurrent.</summary>
    readonly SemaphoreSlim serial = new(1, 1);

    /// <summary>The complete set of lists being served - the current one and the
    /// final ones of replaced authorities - replaced whole and read without the
    /// lock, because the request handlers consult it without it.
    /// <c>Nothing writes to the routes unless it holds the lock above.</c></summary>
    IReadOnlyDictionary<string, byte[]> routes = new Dictionary<string, byte[]>();

    /// <summary>
    /// Called by request handlers on server threads without the semaphore; the volatile read pairs
    /// with the write in EnsureAsync, so a handler sees either the old map or the new one whole.
    /// Any path not in the map gives null, which the server answers with 404.
    /// </summary>
    byte[]? CrlForPath(string path) =>
        Volatile.Read(in this.routes).TryGetValue(path, out var content) ? content : null;

    /// <summary>The ports currently being listened on.</summary>
    internal IReadOnlyCollection<int> ServingPorts
    {
        // Copies the keys under the lock, so callers can enumerate the result while listeners are
        // added or removed.
        get { lock (this.servers) return [.. this.servers.Keys]; }
    }

    /// <summary>
    /// Brings everything to date with the authority: ensures the signed list is
    /// current, signs anything newly revoked, brings the listeners in line with
    /// the advertised ports, and reads each served list back to check it.
    /// </summary>
    internal async Task<CrlPublicationResult> EnsureAsync(
        InstallationCertificateAuthority authority, DateTimeOffset now,
        CancellationToken cancellation = default)
    {
        // A semaphore rather than a lock, because the pass awaits listener starts and HTTP checks
        // while holding it; a second caller waits, or throws if its token is cancelled before it
        // gets in.
        await this.serial.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var problems = new List<string>();
            var status = PublishIfDue(authority, now, problems);

            var routes = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // Sorted, so listeners start in port order; the ports of retired authorities are added
            // below.
            var wanted = new SortedSet<int>(authority.SoupHostedCrlPorts(now));

            IReadOnlyList<RetiredCrlPublication> retired = Array.Empty<RetiredCrlPublication>();
            // On a read failure the list stays empty, so no final list is served or checked this
            // pass, while the live list and its ports carry on.
            try { retired = authority.RetiredCrlPublications(now); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidDataException or FormatException)
            {
                // Not a reason to stop serving the live list.
                problems.Add($"The final revocation lists of replaced authorities could not be read: {ex.Message}");
            }
            foreach (var old in retired)
            {
                // A retired authority's ports are kept even when its list has a problem and is not
                // served, so the live list stays reachable there.
                wanted.UnionWith(old.Ports);
                if (old.Problem is { } failure)
                    problems.Add($"Replaced authority {old.InstallationId[..8]}: {failure}. It is not served, " +
                        "so clients that still trust that root cannot see its certificates revoked; remove the root from them.");
                else
                    routes[old.Path] = old.Crl;
            }
            // Only lists actually placed in the map are read back later; those with a problem were
            // already reported.
            retired = retired.Where(old => old.Problem == null).ToArray();

            // With no current list the live path stays unmapped, answers 404, and the read-back
            // below reports it as not downloadable.
            if (authority.CurrentCrl() is { } current)
                routes[authority.CrlPath] = current;

            // Published before any listener starts, so a newly started port serves the new map
            // from its first request.
            Volatile.Write(ref this.routes, routes);

            foreach (var port in wanted.Where(v => !ServingPorts.Contains(v)))
            {
                try
                {
                    // The method is passed rather than the map, so every request reads whichever
                    // map is current at that moment.
                    var server = await CrlPublicationServer.StartAsync(CrlForPath, port).ConfigureAwait(false);
                    lock (this.servers)
                    {
                        this.servers[port] = server;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A failed port is reported and left out of the servers map, so the next pass
                    // tries it again.
                    problems.Add($"The certificate revocation list endpoint could not listen on port " +
                        $"{port}: {ex.Message} Another program may be using it; choose another port in System Settings > Certificates.");
                }
            }

            // Ports no longer in wanted are closed; ToArray fixes the list before the map is
            // changed.
            foreach (var port in ServingPorts.Except(wanted).ToArray())
            {
                CrlPublicationServer finished;
                lock (this.servers)
                {
                    // Removed under the lock but disposed outside it, since disposal is awaited.
                    finished = this.servers[port];
                    this.servers.Remove(port);
                }

                await finished.DisposeAsync().ConfigureAwait(false);
            }

            // Every port being served is read back over loopback: a check of one
            // port does not answer for another.
            foreach (var port in ServingPorts.OrderBy(port => port))
            {
                // The live path is checked on every port, including ports kept only for a retired
                // authority, because the shared map serves it there too.
                if (await CheckServedAsync(authority,
                    new Uri($"http://127.0.0.1:{port}{authority.CrlPath}"), now, useProxy: false, cancellation)
                    is { } problem)
                {
                    problems.Add($"The certificate revocation list endpoint on port {port} {problem}");
                }

                foreach (var old in retired.Where(old => old.Ports.Contains(port)))
                {
                    // A final list is compared byte for byte rather than validated, and only on
                    // the ports it was advertised on.
                    if (await ServesExactlyAsync(new Uri($"http://127.0.0.1:{port}{old.Path}"),
                        old.Crl, cancellation) is { } missing)
                        problems.Add($"The final revocation list of replaced authority {old.InstallationId[..8]} on " +
                            $"port {port} {missing}");
                }
            }

            // A list hosted by the organisation itself is read back too, through
            // the machine's proxy settings.
            if (authority.CrlPublication == CrlPublicationMode.SeparateServer &&
                authority.CrlDistributionPoint is { } organisation &&
                await CheckServedAsync(authority, organisation, now, useProxy: true, cancellation)
                    is { } unreadable)
            {
                problems.Add($"The organisation's revocation list location {organisation.AbsoluteUri} {unreadable} " +
                    "Copy the current list (it is signed, so clients check its integrity) to that location.");
            }

            // A list advertised under a loopback host cannot be reached by other
            // computers that hold certificates naming it.
            if (authority.CrlPublication == CrlPublicationMode.SoupHosted &&
                authority.CrlDistributionPoint is { } crlAddress &&
                InstallationCertificateAuthority.IsLoopbackCrlHost(authority.SoupHostedCrlHost.Host) &&
                authority.ServiceIdentities.Any(identity =>
                    !InstallationCertificateAuthority.IsLoopbackCrlHost(identity.Name)))
            {
                // Raised only when some service identity names a non-loopback host; when every
                // identity is loopback, the address is not reported.
                problems.Add($"The certificate revocation list is advertised at {crlAddress.AbsoluteUri}, which only this " +
                    "computer can reach. Set the address other computers use for it in System Settings > Certificates.");
            }

            // Sentences are joined with single spaces into one message; null means the pass found
            // nothing wrong.
            return new CrlPublicationResult(status, problems.Count == 0 ? null : string.Join(" ", problems));
        }
        finally
        {
            this.serial.Release();
        }
    }

    /// <summary>Everything to date: new revocations signed, the signed list renewed.</summary>
    static CrlPublicationStatus PublishIfDue(
        InstallationCertificateAuthority authority, DateTimeOffset now, List<string> problems)
    {
        var status = authority.GetCrlStatus();

        // Due when there is no list yet, when it is close to its expiry, or when
        // something revoked is not yet in it.
        var due = status.Published is not { } published
            || published.NextUpdateUtc - now <= RefreshBefore || status.MissingRevocations.Count > 0;

        // Example: with a Validity of seven days, a list signed on day 0 expires on day 7. A pass
        // on day 4 sees three days left and skips, while a pass on day 5 sees two days, which is
        // not more than RefreshBefore, and re-signs.
        if (!due)
            return status;

        // A failed signing is reported rather than thrown; the status stays due, so the next pass
        // retries.
        try { authority.PublishCrl(Validity); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException
            or System.Security.Cryptography.CryptographicException or InvalidOperationException)
        {
            problems.Add($"The certificate revocation list could not be signed and saved: {ex.Message} It is retried.");
        }

        // Read again, so the returned status reflects the list just signed, or the unchanged one
        // if signing failed.
        return authority.GetCrlStatus();
    }

    /// <summary>Null when the location serves exactly the expected bytes, otherwise what is wrong.</summary>
    static async Task<string?> ServesExactlyAsync(Uri location, byte[] expected, CancellationToken cancellation)
    {
        // No proxy and no redirects: the target is this process's own listener on loopback, and a
        // redirect response fails the download instead of being followed.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
        };
        // A body larger than 4 MiB (4 * 1024 * 1024 bytes) fails the download.
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = 4 * 1024 * 1024,
        };

        try
        {
            var served = await client.GetByteArrayAsync(location, cancellation).ConfigureAwait(false);
            return served.AsSpan().SequenceEqual(expected) ? null : "serves different content.";
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
            && !cancellation.IsCancellationRequested)
        {
            // HttpClient reports its own ten-second timeout as TaskCanceledException, which
            // becomes a problem here, while cancellation by the caller propagates out of the pass.
            return "could not be downloaded: " + ex.Message;
        }
    }

    /// <summary>Null when the location serves a list the authority accepts, otherwise what is wrong.</summary>
    static async Task<string?> CheckServedAsync(InstallationCertificateAuthority authority, Uri location,
        DateTimeOffset now, bool useProxy, CancellationToken cancellation)
    {
        // The proxy is used only for the organisation's location, and up to three redirects are
        // followed there.
        using var handler = new SocketsHttpHandler
        {
            UseProxy = useProxy,
            MaxAutomaticRedirections = 3,
            ConnectTimeout = TimeSpan.FromSeconds(5),
        };
        using var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = 4 * 1024 * 1024,
        };

        byte[] served;
        try
        {
            served = await client.GetByteArrayAsync(location, cancellation).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException)
            && !cancellation.IsCancellationRequested)
        {
            return "could not be downloaded: " + ex.Message;
        }

        // The authority judges the downloaded bytes against now; any description it returns is
        // wrapped into a sentence ending in a full stop.
        var problem = authority.CheckServedCrl(served, now);
        return problem != null ? "is not usable: " + problem + "." : null;
    }

    public async ValueTask DisposeAsync()
    {
        CrlPublicationServer[] running;
        lock (this.servers)
        {
            // Takes a snapshot and clears the map under the lock, then stops each listener outside
            // it, since stopping is awaited; a later call finds nothing left to dispose.
            running = this.servers.Values.ToArray();
            this.servers.Clear();
        }

        foreach (var server in running)
            await server.DisposeAsync().ConfigureAwait(false);
    }
}

/// <summary>What a publication pass found wrong - null when everything is as it is
/// intended to be - and the status of the signed list.</summary>
internal sealed record CrlPublicationResult(CrlPublicationStatus Status, string? Problem);
