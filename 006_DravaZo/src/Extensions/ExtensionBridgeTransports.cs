/*
 * Two transports carry JSON envelopes to an extension provider behind one interface, and both send
 * cancellations built by ExtensionBridgeFraming.CancelRequest. The pipe transport keeps one
 * connection, lets one request at a time use it, drops it after any failure and, when a request
 * already sent times out or is cancelled, sends a best-effort cancel over a separate control
 * connection. The HTTP transport makes one POST per envelope and turns status codes and network
 * errors into ExtensionBridgeTransportException with a code and a flag saying whether the provider
 * may have received the request.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Principal;
using DravaZo.Integrations.ExtensionBridge;

namespace DravaZo.Extensions;

/// <summary>
/// Framing on a provider pipe or socket: a 4-byte big-endian length, then that many bytes of the UTF-8 JSON envelope.
/// </summary>
internal static class ExtensionBridgeFraming
{
    /// <summary>
    /// Byte cap for cancel envelopes and their replies, on both transports.
    /// </summary>
    internal const int ControlLimit = 65536;

    internal static async Task WriteAsync(Stream stream, byte[] body, CancellationToken cancellationToken)
    {
        // Header and body share one buffer so they go out in one write; a 300-byte body makes a
        // 304-byte frame whose header is 00 00 01 2C.
        var frame = new byte[body.Length + 4];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<byte[]> ReadAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // Checked before the body buffer is allocated; zero and negative lengths (a header with
        // its top bit set) are refused too. A stream that ends early makes ReadExactlyAsync throw
        // EndOfStreamException, an IOException.
        if (length < 1 || length > maximumBytes)
            throw new InvalidDataException("The extension frame length is outside its permitted limit.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return body;
    }

    /// <summary>
    /// The cancel gets its own request id; its payload names the request to stop and its session.
    /// </summary>
    internal static ExtensionRequestEnvelope CancelRequest(string targetRequestId, string sessionId) => new()
    {
        RequestId = Guid.NewGuid().ToString("N"),
        Operation = "extension.cancel",
        PayloadJson = ExtensionBridgeJson.Serialize(new { SchemaVersion = 1, TargetRequestId = targetRequestId, SessionId = sessionId })
    };
}

/// <summary>
/// A provider reached through a named pipe (Windows) or a Unix domain socket at an absolute path; requests go
/// one at a time on the bridge connection, cancellations on a second connection to "&lt;name&gt;.control".
/// </summary>
internal sealed class ExtensionPipeTransport : IExtensionBridgeTransport
{
    /// <summary>
    /// Added to the timeout for a request's deadline, and used as the connect limit and lifetime of
    /// a cancel.
    /// </summary>
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(5);
    private readonly string pipeName;
    private readonly TimeSpan timeout;
    private readonly Process? process;
    /// <summary>
    /// Serialises requests on the one stream, since each framed reply must be read right after its
    /// own request.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private NamedPipeClientStream? stream;
    private bool disposed;

    /// <param name="process">The provider this host started (its pipe must belong to the current user), or null for a joined pipe.</param>
    internal ExtensionPipeTransport(string pipeName, int timeoutSeconds, Process? process)
    {
        this.pipeName = pipeName;
        timeout = TimeSpan.FromSeconds(timeoutSeconds);
        this.process = process;
    }

    public async Task<ExtensionResponseEnvelope> SendAsync(ExtensionRequestEnvelope request, int maximumBytes, CancellationToken cancellationToken)
    {
        var body = ExtensionBridgeJson.Encode(request, maximumBytes);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Set once a connection exists and before writing, so a later timeout reports that the
        // provider may have the request and triggers a cancel.
        var dispatched = false;
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // One deadline covers connecting, writing and reading: with a 30-second timeout, 35
            // seconds in all.
            deadline.CancelAfter(timeout + Grace);
            // The connection is reused across requests and made only when none is held; the retry
            // loop inside is limited by timeout alone.
            stream ??= await ConnectAsync(pipeName, timeout, deadline.Token).ConfigureAwait(false);
            dispatched = true;
            await ExtensionBridgeFraming.WriteAsync(stream, body, deadline.Token).ConfigureAwait(false);
            var response = await ExtensionBridgeFraming.ReadAsync(stream, maximumBytes, deadline.Token).ConfigureAwait(false);
            return ExtensionBridgeJson.ReadResponse(response, request.RequestId, maximumBytes);
        }
        catch (Exception ex) when (ex is not ExtensionBridgeTransportException)
        {
            // The connection's state is unknown after any failure: the next request connects again.
            stream?.Dispose();
            stream = null;
            // Fire-and-forget; the cancel runs on its own connection and deadline and is not
            // awaited here.
            if (ex is OperationCanceledException && dispatched) _ = TryCancelAsync(request);
            // The caller's own cancellation is rethrown as is; otherwise the deadline fired and it
            // is reported as Timeout.
            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested) throw;
            if (ex is OperationCanceledException)
                throw new ExtensionBridgeTransportException("The extension provider did not answer in time.", "Timeout", dispatched);
            if (ex is IOException or TimeoutException or ObjectDisposedException or UnauthorizedAccessException)
                throw new ExtensionBridgeTransportException("The extension provider connection is unavailable.", "Unavailable", dispatched);
            // Other failures, such as the InvalidDataException for a bad frame length, are
            // rethrown after the connection is dropped.
            throw;
        }
        finally
        {
            // Released on every path, so a failed request does not block the next.
            gate.Release();
        }
    }

    public async Task<ExtensionResponseEnvelope> CancelAsync(string targetRequestId, string sessionId, CancellationToken cancellationToken)
    {
        var request = ExtensionBridgeFraming.CancelRequest(targetRequestId, sessionId);
        try
        {
            // A separate connection, so a cancel neither waits for the gate nor touches the bridge
            // stream.
            using var control = await ConnectAsync(pipeName + ".control", Grace, cancellationToken).ConfigureAwait(false);
            await ExtensionBridgeFraming.WriteAsync(control, ExtensionBridgeJson.Encode(request, ExtensionBridgeFraming.ControlLimit), cancellationToken).ConfigureAwait(false);
            var response = await ExtensionBridgeFraming.ReadAsync(control, ExtensionBridgeFraming.ControlLimit, cancellationToken).ConfigureAwait(false);
            return ExtensionBridgeJson.ReadResponse(response, request.RequestId, ExtensionBridgeFraming.ControlLimit);
        }
        catch (Exception ex) when (ex is IOException and not ExtensionBridgeTransportException or TimeoutException or UnauthorizedAccessException)
        {
            // Catches an IOException that is not a transport exception, a connect timeout, or
            // refused access; cancellation propagates unchanged.
            throw new ExtensionBridgeTransportException("The extension provider control connection is unavailable.", "Unavailable", false);
        }
    }

    private async Task TryCancelAsync(ExtensionRequestEnvelope request)
    {
        try
        {
            // The session id comes from the original request's payload; a missing one is sent as
            // an empty string.
            var sessionId = ExtensionBridgeJson.ParseObject(request.PayloadJson).Value<string>("SessionId") ?? string.Empty;
            // A token of its own, since the request's tokens may already be cancelled when this
            // runs.
            using var deadline = new CancellationTokenSource(Grace);
            await CancelAsync(request.RequestId, sessionId, deadline.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed cancel is only logged, at debug level.
            Log.Instance.Debug("The extension request " + request.RequestId + " could not be cancelled: " + ex.Message);
        }
    }

    private async Task<NamedPipeClientStream> ConnectAsync(string name, TimeSpan limit, CancellationToken cancellationToken)
    {
        // CurrentUserOnly is asked for only when this host started the provider; a joined pipe may
        // belong to another user.
        var options = PipeOptions.Asynchronous | (process is null ? PipeOptions.None : PipeOptions.CurrentUserOnly);
        // On Windows the server may identify the client but not impersonate it; elsewhere the name
        // is the socket path.
        var client = OperatingSystem.IsWindows()
            ? new NamedPipeClientStream(".", name, PipeDirection.InOut, options, TokenImpersonationLevel.Identification)
            : new NamedPipeClientStream(".", name, PipeDirection.InOut, options);
        try
        {
            var started = Stopwatch.StartNew();
            while (true)
            {
                // Checked before every attempt, so the wait ends once the started provider has
                // exited instead of running out the limit.
                if (process is { HasExited: true }) throw new IOException("The extension provider process has exited.");
                try
                {
                    // Tries in 250 ms steps; a TimeoutException is swallowed while the elapsed
                    // time is under the limit, so a 5-second limit allows about 20 attempts before
                    // it propagates.
                    await client.ConnectAsync(250, cancellationToken).ConfigureAwait(false);
                    return client;
                }
                catch (TimeoutException) when (started.Elapsed < limit)
                {
                }
            }
        }
        catch
        {
            // The unconnected client is disposed on any failure, cancellation included.
            client.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // A request waiting at the gate then fails on ObjectDisposedException, which SendAsync
        // reports as Unavailable.
        disposed = true;
        stream?.Dispose();
    }
}

/// <summary>
/// A provider reached over HTTP(S): each envelope is POSTed as JSON to the endpoint, with the credential header
/// whose value comes from the manifest's environment variable.
/// </summary>
internal sealed class ExtensionHttpTransport : IExtensionBridgeTransport
{
    private readonly HttpClient client;
    private readonly Uri endpoint;

    internal ExtensionHttpTransport(ExtensionProviderManifest manifest)
    {
        // The endpoint must be set; new Uri throws on null.
        endpoint = new Uri(manifest.Endpoint!);
        // Redirects and cookies are off; the timeout is the manifest's plus 5 seconds, so 30
        // becomes 35.
        client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(manifest.TimeoutSeconds + 5)
        };
        // Without a named variable no credential header is sent.
        if (string.IsNullOrWhiteSpace(manifest.CredentialEnvironmentVariable)) return;
        var credential = Environment.GetEnvironmentVariable(manifest.CredentialEnvironmentVariable);
        // A variable named but unset or empty fails construction rather than sending requests
        // without the credential.
        if (string.IsNullOrEmpty(credential))
            throw new InvalidOperationException($"The extension provider credential variable '{manifest.CredentialEnvironmentVariable}' is not set.");
        // Added without validation, so the value is sent exactly as the variable holds it.
        client.DefaultRequestHeaders.TryAddWithoutValidation(manifest.AuthHeaderName!, credential);
    }

    public Task<ExtensionResponseEnvelope> SendAsync(ExtensionRequestEnvelope request, int maximumBytes, CancellationToken cancellationToken) =>
        PostAsync(request, maximumBytes, cancellationToken);

    public Task<ExtensionResponseEnvelope> CancelAsync(string targetRequestId, string sessionId, CancellationToken cancellationToken) =>
        PostAsync(ExtensionBridgeFraming.CancelRequest(targetRequestId, sessionId), ExtensionBridgeFraming.ControlLimit, cancellationToken);

    private async Task<ExtensionResponseEnvelope> PostAsync(ExtensionRequestEnvelope request, int maximumBytes, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new ByteArrayContent(ExtensionBridgeJson.Encode(request, maximumBytes)) };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        try
        {
            // Reads headers first, so the body can be streamed and capped below.
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            // A refused credential is reported as not dispatched.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new ExtensionBridgeTransportException("The extension provider refused the host's credential.", "Unauthorized", false);
            // Any 5xx is reported as dispatched, since the provider received the request.
            if ((int)response.StatusCode >= 500)
                throw new ExtensionBridgeTransportException($"The extension provider answered HTTP {(int)response.StatusCode}.", "Unavailable", true);
            // Other non-success codes (3xx included, as redirects are off) or a declared length
            // over the limit throw InvalidDataException, which none of the catches below handles.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > maximumBytes)
                throw new InvalidDataException($"The extension provider answered HTTP {(int)response.StatusCode} with an unusable body.");
            await using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await body.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Counted as read, which also covers bodies without Content-Length: with a
                // 100000-byte limit, two full 81920-byte chunks fail on the second.
                if (buffer.Length + read > maximumBytes)
                    throw new InvalidDataException("The extension response exceeds its permitted byte limit.");
                buffer.Write(chunk, 0, read);
            }
            return ExtensionBridgeJson.ReadResponse(buffer.ToArray(), request.RequestId, maximumBytes);
        }
        catch (HttpRequestException ex)
        {
            // Connection, name-resolution and TLS failures mean the request never left, so
            // dispatched is false; other request errors report true.
            throw new ExtensionBridgeTransportException("The extension provider endpoint is unavailable.", "Unavailable",
                ex.HttpRequestError is not (HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError or HttpRequestError.SecureConnectionError));
        }
        catch (IOException ex) when (ex is not ExtensionBridgeTransportException)
        {
            // The connection broke while reading the reply, after the request was sent.
            throw new ExtensionBridgeTransportException("The extension provider connection was lost.", "Unavailable", true);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient's own timeout surfaces as an OperationCanceledException with the caller's
            // token not cancelled; the caller's cancellation propagates unchanged.
            throw new ExtensionBridgeTransportException("The extension provider did not answer in time.", "Timeout", true);
        }
    }

    public void Dispose() => client.Dispose();
}
