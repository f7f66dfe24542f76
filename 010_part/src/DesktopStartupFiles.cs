/*
 * Launch files for the editor page. The paths given at launch, and any added later with TryAdd,
 * go to the page once it reports ready with a "soup-files-v1" web message that carries this
 * launch's capability and the local editor's origin. Each file is sent once, as its name and its
 * base64 content.
 */
using System.Text.Json;

namespace DravaZo.Desktop.Shared;

internal sealed class DesktopStartupFiles : IDisposable
{
    readonly object gate = new();
    readonly Queue<string> pending = new();
    readonly string capability, origin;
    Action<string>? send;
    bool disposed;

    internal DesktopStartupFiles(string[] args, string capability, Uri origin)
    {
        this.capability = capability;
        this.origin = origin.GetLeftPart(UriPartial.Authority);
        foreach (var path in args)
            TryAdd(path);
    }

    /// <summary>Takes an existing file for this window; false when there is none or the window is gone.</summary>
    internal bool TryAdd(string path)
    {
        if (!File.Exists(path))
            return false;
        lock (gate)
        {
            if (disposed)
                return false;
            pending.Enqueue(Path.GetFullPath(path));
        }
        Deliver();
        return true;
    }

    internal void Receive(Action<string> send, string message)
    {
        if (!message.StartsWith('{'))
            return;
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.GetProperty("type").GetString() != "soup-files-v1" || root.GetProperty("action").GetString() != "ready" ||
                root.GetProperty("capability").GetString() != capability || root.GetProperty("origin").GetString() != origin)
                return;
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException) { return; }
        lock (gate)
            this.send = send;
        Deliver();
    }

    void Deliver()
    {
        while (true)
        {
            string? path;
            Action<string>? target;
            lock (gate)
            {
                if (disposed || send is null || !pending.TryDequeue(out path))
                    return;
                target = send;
            }
            string message;
            try { message = JsonSerializer.Serialize(new { type = "soup-files-v1", action = "open", name = Path.GetFileName(path), content = Convert.ToBase64String(File.ReadAllBytes(path)) }); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { message = JsonSerializer.Serialize(new { type = "soup-files-v1", action = "failed", name = Path.GetFileName(path), error = e.Message }); }
            target(message);
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            pending.Clear();
            send = null;
        }
    }
}
