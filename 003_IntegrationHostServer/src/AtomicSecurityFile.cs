/*
 * Reads and writes the small files of the security directory (security state, permission-store
 * configuration, drafts). A write goes to a temporary file beside the target, is flushed to disk
 * and then moved over the target, so a reader sees the old or the new content, never a part.
 * Where the files live on App Service storage shared by several instances, every read and write
 * also holds that storage's lock file. Off Windows, directories are owner-only (0700) and files
 * owner read/write (0600).
 */
using System;
using System.IO;
using System.Text;
using IntegrationHost.Server;

namespace IntegrationHost.Authorization;

public static class AtomicSecurityFile
{
    public static string ReadRequiredText(string path, AzureAppServiceSecurityStorage storage = null)
    {
        using var held = storage?.Lock(path);
        if (!File.Exists(path))
            throw new InvalidDataException("The security file " + Path.GetFileName(path) + " is missing.");
        return File.ReadAllText(path, Encoding.UTF8);
    }

    /// <summary>When backupPath is given, the replaced content is kept there.</summary>
    public static void WriteAllText(string path, string contents, string backupPath = null, AzureAppServiceSecurityStorage storage = null)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        AdminSecurityStorageDirectory.EnsureSecureForCreation(directory);
        using var held = storage?.Lock(path);
        string temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temporary, options))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents ?? string.Empty);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (backupPath != null && File.Exists(path))
                File.Replace(temporary, path, backupPath);
            else
                File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }
}

public static class AdminSecurityStorageDirectory
{
    /// <summary>
    /// Creates the directory when missing and refuses one that is a link. Off Windows it must be
    /// owned by this user, and its mode is narrowed to 0700.
    /// </summary>
    public static void EnsureSecureForCreation(string directory)
    {
        var info = new DirectoryInfo(Path.GetFullPath(directory));
        if (!info.Exists)
        {
            if (OperatingSystem.IsWindows())
                info.Create();
            else
                Directory.CreateDirectory(info.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            info.Refresh();
        }
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("The security directory " + info.FullName + " is a link and is not used.");
        if (!OperatingSystem.IsWindows() && (info.UnixFileMode & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
            info.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    }
}
