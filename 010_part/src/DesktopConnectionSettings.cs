/*
 * The launcher's connection choice: "local" starts the editor on this computer, "remote" opens a
 * server's editor. It is saved as connection.json in the per-user state folder, which also holds
 * the launch lock, the run logs, the window placement and the opening timings.
 */
using System.Text.Json;

namespace DravaZo.Desktop.Shared;

internal sealed record DesktopConnectionSettings(string Mode, string Server)
{
    /// <summary>
    /// The product's per-user state. An experiment profile (SOUP_DESKTOP_TEST_PROFILE) keeps its
    /// own state beside its data folder, which must stay empty for the backend, so a product and
    /// an experiment never share a lock or a session.
    /// </summary>
    internal static string StateDirectory
    {
        get
        {
            var profile = Environment.GetEnvironmentVariable("SOUP_DESKTOP_TEST_PROFILE");
            return string.IsNullOrEmpty(profile)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Landario", "DravaZoDesktop", "Shell")
                : Path.TrimEndingDirectorySeparator(Path.GetFullPath(profile)) + ".shell";
        }
    }

    static string FilePath => Path.Combine(StateDirectory, "connection.json");

    /// <summary>The saved choice, or local mode when nothing valid is saved.</summary>
    internal static DesktopConnectionSettings Load()
    {
        try
        {
            var saved = File.Exists(FilePath) ? JsonSerializer.Deserialize<DesktopConnectionSettings>(File.ReadAllText(FilePath)) : null;
            if (saved is { Mode: "local" or "remote", Server: not null })
                return saved;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { }
        return new("local", "");
    }

    internal void Save()
    {
        Directory.CreateDirectory(StateDirectory);
        var temporaryPath = FilePath + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this));
        File.Move(temporaryPath, FilePath, true);
    }

    /// <summary>The server's editor address; throws when Server is not an http or https URL.</summary>
    internal Uri EditorUri()
    {
        if (!Uri.TryCreate(Server, UriKind.Absolute, out var editor) || editor.Scheme is not ("http" or "https") || editor.Host.Length == 0 || editor.UserInfo.Length != 0)
            throw new InvalidOperationException("Enter the server's address as an http:// or https:// URL, for example https://server.example.");
        return editor;
    }
}
