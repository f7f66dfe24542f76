/*
 * The owner launch's session: a pipe per state folder (a Unix domain socket off Windows, open to
 * the current user only) that answers each "DRAVAZO-DESKTOP-1" line with one JSON status line, so
 * a second launch can open a window on the same proxy and backend. A joined window keeps its
 * connection open while it lives; any other line ends the connection without a status.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DravaZo.Desktop.Shared;

internal sealed class DesktopSession : IDisposable
{
    internal const string Greeting = "DRAVAZO-DESKTOP-1";

    /// <summary>What a joined window needs: the owner's capability and its backend state.</summary>
    internal sealed record Status(int Protocol, string Capability, bool ApiReady, string? License);

    readonly string capability;
    readonly object gate = new();
    readonly List<Stream> windows = new();
    readonly CancellationTokenSource stop = new();
    readonly Timer heartbeat;
    readonly string lockPath;
    bool apiReady;
    string? license;

    static string PipeName => "DravaZoDesktop-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(DesktopConnectionSettings.StateDirectory)))[..24];

    static NamedPipeServerStream Listen() => new(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>Listens at once, so a launch that finds the lock taken can connect.</summary>
    internal DesktopSession(string capability)
    {
        this.capability = capability;
        _ = AcceptAsync(Listen());
        // The launch lock counts as stale a minute after its last write; keep it fresh while
        // this session lives, because off Windows a held file can still be deleted.
        lockPath = Path.Combine(DesktopConnectionSettings.StateDirectory, "desktop.lock");
        heartbeat = new Timer(_ => { try { File.SetLastWriteTimeUtc(lockPath, DateTime.UtcNow); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }, null, 0, 20_000);
    }

    /// <summary>Changes the values that are not null.</summary>
    internal void Update(bool? apiReady, string? license)
    {
        lock (gate)
        {
            if (apiReady is { } ready) this.apiReady = ready;
            if (license is not null) this.license = license;
        }
    }

    /// <summary>Blocks until no joined window is connected.</summary>
    internal void WaitForLastWindow()
    {
        lock (gate)
            while (windows.Count > 0)
                Monitor.Wait(gate);
    }

    internal static async Task<Stream> ConnectAsync()
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try { await pipe.ConnectAsync(5000); return pipe; }
        catch (TimeoutException e)
        {
            pipe.Dispose();
            throw new IOException("Another copy of DravaZo holds this state but does not answer. Close it, or wait a minute and launch again.", e);
        }
    }

    async Task AcceptAsync(NamedPipeServerStream next)
    {
        try
        {
            while (true)
            {
                await next.WaitForConnectionAsync(stop.Token);
                var connected = next;
                next = Listen();
                _ = ServeAsync(connected);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or IOException) { next.Dispose(); }
    }

    async Task ServeAsync(NamedPipeServerStream pipe)
    {
        lock (gate) windows.Add(pipe);
        try
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            while (await reader.ReadLineAsync(stop.Token) == Greeting)
            {
                Status status;
                lock (gate) status = new(1, capability, apiReady, license);
                await writer.WriteLineAsync(JsonSerializer.Serialize(status).AsMemory(), stop.Token);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or IOException) { }
        finally
        {
            lock (gate) { windows.Remove(pipe); Monitor.PulseAll(gate); }
            pipe.Dispose();
        }
    }

    /// <summary>Ends the session and removes the launch lock it kept fresh, so the next launch owns a new one.</summary>
    public void Dispose()
    {
        heartbeat.Dispose();
        try { File.Delete(lockPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        stop.Cancel();
        lock (gate) foreach (var window in windows.ToArray()) window.Dispose();
    }
}
