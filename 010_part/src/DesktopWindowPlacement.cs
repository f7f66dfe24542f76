/*
 * Saves the window's size, maximized state and frame kind in window.json under the state
 * directory. The constructor restores a saved size only when it was recorded for the same frame
 * kind, tracks later non-maximized sizes, and routes SIGTERM to Close. Save stops the SIGTERM
 * handling before writing the file.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Photino.NET;

internal sealed class DesktopWindowPlacement
{
    private readonly PhotinoWindow window;
    private readonly bool nativeFrame;
    private int width, height;
    private readonly PosixSignalRegistration terminate;

    /// <summary>
    /// Restores the size saved for the same kind of frame, follows later sizes while the window
    /// is not maximized, and turns SIGTERM into a normal close, so the placement is saved and the
    /// children are stopped.
    /// </summary>
    internal DesktopWindowPlacement(PhotinoWindow window, bool nativeFrame)
    {
        this.window = window;
        this.nativeFrame = nativeFrame;
        (width, height) = (window.Width, window.Height);
        try
        {
            var saved = File.Exists(FilePath) ? JsonSerializer.Deserialize<Placement>(File.ReadAllText(FilePath)) : null;
            // A file without NativeFrame matches either frame kind. Zero or negative sizes are
            // ignored.
            if (saved is { Width: > 0, Height: > 0 } && (saved.NativeFrame ?? nativeFrame) == nativeFrame)
            {
                (width, height) = (saved.Width, saved.Height);
                window.SetSize(new System.Drawing.Size(width, height));
                if (saved.Maximized)
                    window.SetMaximized(true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        // Sizes reported while the window is maximized are skipped, so the restored size is what
        // gets saved.
        window.RegisterSizeChangedHandler((_, size) => { if (!window.Maximized) (width, height) = (size.Width, size.Height); });
        // Cancelling the default termination and closing on the window's thread lets the normal
        // close path run, including saving the placement.
        terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; window.Invoke(window.Close); });
    }

    static string FilePath => Path.Combine(DesktopConnectionSettings.StateDirectory, "window.json");

    internal void Save()
    {
        terminate.Dispose();
        Directory.CreateDirectory(DesktopConnectionSettings.StateDirectory);
        // Including the process id keeps concurrent processes from sharing a temporary file.
        // Moving it over the target replaces window.json with a fully written file.
        string temporaryPath = FilePath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(
            new Placement(width, height, window.Maximized, nativeFrame)));
        File.Move(temporaryPath, FilePath, true);
    }

    private sealed record Placement(int Width, int Height, bool Maximized, bool? NativeFrame = null);
}
