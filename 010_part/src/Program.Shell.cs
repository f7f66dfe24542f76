/*
 * The launcher's small shared helpers: commands to a child's standard input, and the opening
 * theme the editor page reports, saved so that the next opening matches it before the page loads.
 */
using System.Diagnostics;
using System.Text.Json;

internal static partial class Program
{
    private static readonly object SignalLock = new();

    static string ThemePath => Path.Combine(DesktopConnectionSettings.StateDirectory, "opening-theme.txt");

    /// <summary>
    /// Writes one command line to a child's standard input and flushes it. A missing or exited
    /// child, or a closed pipe, is skipped, so teardown can signal whatever was started.
    /// </summary>
    static void SignalStop(Process? process, string line)
    {
        if (process is null)
            return;
        try
        {
            lock (SignalLock)
            {
                if (process.HasExited)
                    return;
                process.StandardInput.WriteLine(line);
                process.StandardInput.Flush();
            }
        }
        catch (Exception e) when (e is IOException or InvalidOperationException or ObjectDisposedException)
        {
            Log("SIGNAL_SKIPPED " + line.Split(' ')[0]);
        }
    }

    /// <summary>
    /// Saves the theme from a page message {"type":"soup-settings-v1","capability":...,"theme":
    /// "Dark"|"Light"|"System"} that carries this launch's capability; other messages are ignored.
    /// </summary>
    static void HandleSettingsMessage(string message, string capability)
    {
        if (!message.StartsWith('{'))
            return;
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.GetProperty("type").GetString() != "soup-settings-v1" || root.GetProperty("capability").GetString() != capability)
                return;
            var theme = root.GetProperty("theme").GetString();
            if (theme is not ("Dark" or "Light" or "System"))
                return;
            Directory.CreateDirectory(DesktopConnectionSettings.StateDirectory);
            File.WriteAllText(ThemePath, theme);
            Log("OPENING_THEME_SAVED " + theme);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The saved editor theme, "System" until the page has reported one.</summary>
    static string ReadOpeningTheme()
    {
        try
        {
            var theme = File.Exists(ThemePath) ? File.ReadAllText(ThemePath).Trim() : "";
            if (theme is "Dark" or "Light" or "System")
                return theme;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return "System";
    }
}
