/*
 * Picks the storage and protection implementations from the host's configured storage platform,
 * and builds the file paths for saved client credentials. Linux keeps everything under one
 * normalized root, while Windows keeps the credential file in a shared settings folder. The Linux
 * helpers open restricted directories and set owner-only permissions on new record files,
 * disposing what they opened if a step fails.
 */
namespace IntegrationHost.Server;

using DravaZo.Functions;
using System.IO;

internal static class WorkflowDesignerMcpStoragePlatform
{
    internal static bool IsLinux => EnvironmentFunctions.StorageProtectionPlatform is HostStorageProtectionPlatform.Linux;

    /// <summary>
    /// The configured platform and the actual operating system must agree; for example, a Linux
    /// setting on a Windows process falls through to the exception.
    /// </summary>
    internal static IWorkflowDesignerMcpSecureDirectoryPlatform CreateDirectoryPlatform() => EnvironmentFunctions.StorageProtectionPlatform switch
    {
        HostStorageProtectionPlatform.Windows when OperatingSystem.IsWindows() => new WorkflowDesignerMcpWindowsSecureDirectoryPlatform(),
        HostStorageProtectionPlatform.Linux when OperatingSystem.IsLinux() => new WorkflowDesignerMcpLinuxSecureDirectoryPlatform(true),
        _ => throw new PlatformNotSupportedException("MCP secure storage requires a supported Windows or Linux host environment.")
    };

    /// <summary>
    /// Only the configured platform decides here, not the running operating system; the Linux
    /// protector takes a purpose name and a flag.
    /// </summary>
    internal static IWorkflowDesignerMcpCredentialProtector CreateCredentialProtector() =>
        IsLinux ? new WorkflowDesignerMcpLinuxDataProtector("ClientCredential", true) :
        EnvironmentFunctions.StorageProtectionPlatform is HostStorageProtectionPlatform.Windows ? new WorkflowDesignerMcpWindowsCredentialProtector() :
        throw new PlatformNotSupportedException("MCP credential protection is unavailable for this environment.");

    internal static IWorkflowDesignerMcpSaveDispatchRecoveryProtector CreateRecoveryProtector() =>
        IsLinux ? new WorkflowDesignerMcpLinuxDataProtector("SaveDispatchRecovery", false) :
        EnvironmentFunctions.StorageProtectionPlatform is HostStorageProtectionPlatform.Windows ? new WorkflowDesignerMcpWindowsSaveDispatchRecoveryProtector() :
        throw new PlatformNotSupportedException("MCP recovery protection is unavailable for this environment.");

    internal static string GetCredentialStorePath() => IsLinux ? Path.Combine(GetLinuxRoot(), "Credentials", "v1", "WorkflowDesignerMcpClients.v1.json") :
        Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "Landario", "SharedSettings", "WorkflowDesignerMcpClients.v1.json");

    /// <summary>
    /// GetFullPath resolves a relative ProgramDataPath against the current directory, so callers
    /// always get an absolute root.
    /// </summary>
    internal static string GetLinuxRoot() => Path.GetFullPath(
        Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "Landario", "ApplicationAudit", "WorkflowDesignerMcp"));

    internal static WorkflowDesignerMcpLinuxSecureDirectoryPlatform OpenLinuxPrivateDirectory(string path, bool repairPermissions = true)
    {
        var platform = new WorkflowDesignerMcpLinuxSecureDirectoryPlatform(repairPermissions);
        // On success the caller owns the returned platform and must dispose it; on failure it is
        // disposed here before the exception is rethrown.
        try
        {
            platform.EnsureRestrictedDirectory(path, true, Array.Empty<string>());
            return platform;
        }
        catch
        {
            platform.Dispose();
            throw;
        }
    }

    internal static void RestrictCreatedRecord(FileStream stream)
    {
        // On non-Linux hosts the stream is left unchanged.
        if (!OperatingSystem.IsLinux()) return;
        LinuxMcpStorageNative.RequireOwned(stream.SafeFileHandle, false);
        // 384 is octal 600, a Unix mode giving read and write to the owner only.
        LinuxMcpStorageNative.SetMode(stream.SafeFileHandle, 384u);
    }

    internal static FileStream ProtectCreatedRecord(FileStream stream)
    {
        // A failed restriction disposes the stream, so the caller never receives a handle that is
        // still open and unrestricted.
        try { RestrictCreatedRecord(stream); return stream; }
        catch { stream.Dispose(); throw; }
    }
}
