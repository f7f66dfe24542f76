/*
 * Hosts one slim ASP.NET Core application per port whose only route answers GET and HEAD on
 * /crl/{name}. It looks up the full request path through a callback and returns those bytes or
 * 404, and every other path falls through to a bare 404. Kestrel limits keep requests tiny and
 * short-lived. StartAsync builds and starts the application, disposing it if the start fails, and
 * DisposeAsync stops and then disposes it.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace IntegrationHost.Server;

/// <summary>
/// A minimal plain HTTP endpoint on one port that serves certificate revocation
/// lists under /crl/. The list for a path is looked up for every request, so a
/// publication that lands between requests is visible without restarting anything.
/// </summary>
sealed class CrlPublicationServer : IAsyncDisposable
{
    readonly WebApplication application;

    private CrlPublicationServer(WebApplication application, int port)
    {
        this.application = application;
        Port = port;
    }

    internal int Port { get; }

    /// <summary>Starts listening on the given port on every address.</summary>
    /// <param name="crlForPath">The DER list being served at each path, or null when there
    /// is nothing at that path - read by the request handler, so that lists published
    /// later are served as soon as the map behind it is replaced.</param>
    /// <param name="port">The TCP port to listen on, on every address.</param>
    internal static async Task<CrlPublicationServer> StartAsync(
        Func<string, byte[]?> crlForPath, int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = "IntegrationSoupCrlPublication",
        });

        // No framework logging.
        builder.Logging.ClearProviders();

        builder.WebHost.ConfigureKestrel(options =>
        {
            // A list is small; requests are kept small and short.
            options.AddServerHeader = false;
            // Zero rejects any request body; a list is only ever downloaded.
            options.Limits.MaxRequestBodySize = 0;
            options.Limits.MaxRequestLineSize = 2 * 1024;
            options.Limits.MaxRequestHeadersTotalSize = 8 * 1024;
            options.Limits.MaxRequestHeaderCount = 32;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(10);
            options.Limits.MaxConcurrentConnections = 256;

            // Binds every interface, so the loopback read-back and other computers reach the same
            // listener.
            options.ListenAnyIP(port);
        });

        var application = builder.Build();
        application.MapMethods(
            "/crl/{name}",
            [HttpMethods.Get, HttpMethods.Head],
            (HttpContext context) =>
            {
                // The whole path, such as /crl/name, is the key, matching the paths the
                // publication puts in its map.
                var crl = crlForPath(context.Request.Path.Value ?? string.Empty);
                if (crl is null)
                    return Results.NotFound();

                // Caches may hold a served list for up to 300 seconds, so a newly published list
                // can take that long to reach a client behind one.
                context.Response.Headers.CacheControl = "public, max-age=300";
                // For HEAD requests the server sends the headers without the body.
                return Results.Bytes(crl, "application/pkix-crl");
            });

        // A path that was never advertised is answered with a bare 404.
        application.MapFallback(() => Results.NotFound());

        try
        {
            await application.StartAsync().ConfigureAwait(false);
        }
        catch
        {
            // A failed start, for example on a port already in use, disposes the application
            // before rethrowing, so the caller only has to report the error.
            await application.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return new CrlPublicationServer(application, port);
    }

    public async ValueTask DisposeAsync()
    {
        // Disposal runs even when stopping throws.
        try { await this.application.StopAsync().ConfigureAwait(false); }
        finally { await this.application.DisposeAsync().ConfigureAwait(false); }
    }
}
