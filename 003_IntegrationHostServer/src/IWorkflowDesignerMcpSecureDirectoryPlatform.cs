/*
 * Declares the platform boundary around the MCP storage directories: EnsureRestrictedDirectory
 * opens and restricts one directory (and the children it may hold), VerifyHeldDirectories checks
 * that the directories held open are still the restricted ones.
 */
namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpSecureDirectoryPlatform : IDisposable
{
    void EnsureRestrictedDirectory(string directoryPath, bool allowFlatFiles, IReadOnlyCollection<string> allowedChildDirectoryNames);

    void VerifyHeldDirectories();
}
