/*
 * Stores each draft as a "<key>.json" file in a WorkflowDrafts folder under the security
 * directory. The folder is checked with EnsureSecureForCreation before every read and write, and
 * reads go through AtomicSecurityFile. Read returns null when no file exists for the key.
 */
using System.IO;
using IntegrationHost.Authorization;

namespace IntegrationHost.Server;

sealed class WorkflowSafeDraftFilePersistence : IWorkflowSafeDraftPersistence
{
    private readonly string directory;
    public WorkflowSafeDraftFilePersistence(string securityDirectory) => directory = Path.Combine(securityDirectory, "WorkflowDrafts");
    public string? Read(string key)
    {
        AdminSecurityStorageDirectory.EnsureSecureForCreation(directory);
        var path = Path.Combine(directory, key + ".json");
        return File.Exists(path)
            ? AtomicSecurityFile.ReadRequiredText(path)
            : null;
    }
    public void Write(string key, string content)
    {
        AdminSecurityStorageDirectory.EnsureSecureForCreation(directory);
        AtomicSecurityFile.WriteAllText(Path.Combine(directory, key + ".json"), content);
    }
}
