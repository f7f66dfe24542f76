using System.Runtime.InteropServices;
using System.Text.Json;
using Photino.NET;

internal sealed class DesktopWindowPlacement
{
    private readonly PhotinoWindow window;
    private readonly bool nativeFrame;
    private int width, height;
    private readonly PosixSignalRegistration terminate;

    static string FilePath => Path.Combine(DesktopConnectionSettings.StateDirectory, "window.json");

    internal void Save()
    {
        terminate.Dispose();
        Directory.CreateDirectory(DesktopConnectionSettings.StateDirectory);
        string temporaryPath = FilePath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(
            new Placement(width, height, window.Maximized, nativeFrame)));
        File.Move(temporaryPath, FilePath, true);
    }

    private sealed record Placement(int Width, int Height, bool Maximized, bool? NativeFrame = null);
}
