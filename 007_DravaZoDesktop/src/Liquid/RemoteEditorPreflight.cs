/*
 * Builds an HTTP client that never follows redirects and has a 15 second timeout. For a localhost
 * editor, it replaces connection setup with a callback that resolves the name and races TCP
 * connects to every address, keeping the first that succeeds and cancelling and disposing the rest
 * in the background.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DravaZo.Desktop.Liquid;

internal static class RemoteEditorPreflight
{
    internal static HttpClient CreateClient(Uri editor)
    {
        // Only the literal host name localhost gets the racing connect, and IP literals use the
        // handler's own connect.
        var shouldOptimize = editor.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase);
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        if (shouldOptimize)
            handler.ConnectCallback = ConnectAsync;
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
    }

    static async ValueTask<System.IO.Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;
        // Any other host gets a single direct connect by name.
        if (!endpoint.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                await socket.ConnectAsync(endpoint, cancellationToken);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        var addresses = await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken);
        using var attemptsCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var attempts = addresses.Distinct()
            .Select(address => ConnectAddressAsync(address, endpoint.Port, attemptsCancellation.Token))
            .ToList();
        try
        {
            SocketException? lastFailure = null;
            while (attempts.Count > 0)
            {
                // Each finished attempt leaves the list before being awaited, so the finally block
                // handles only attempts that never returned a socket.
                var finished = await Task.WhenAny(attempts);
                attempts.Remove(finished);
                try
                {
                    var socket = await finished;
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (SocketException failure)
                {
                    lastFailure = failure;
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            // An empty address list reports HostNotFound.
            throw lastFailure ?? new SocketException((int)SocketError.HostNotFound);
        }
        finally
        {
            // This runs on success and failure alike, and any late connect that still succeeds is
            // disposed instead of being left open.
            attemptsCancellation.Cancel();
            foreach (var attempt in attempts)
                _ = DisposeUnusedAsync(attempt);
        }
    }

    static async Task<Socket> ConnectAddressAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(address, port, cancellationToken);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    static async Task DisposeUnusedAsync(Task<Socket> attempt)
    {
        try
        {
            (await attempt).Dispose();
        }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException)
        {
        }
    }
}
