/*
 * Validates a workflow GUID and an archived version filename, then maps them to full paths inside
 * an archive root. ResolveVersion checks the filename first, gets the GUID folder from
 * ResolveDirectory, and then confirms that the combined path's parent is exactly that folder. Both
 * methods reject any existing path flagged as a reparse point.
 */
using System;
using System.IO;

namespace IntegrationHost.Server;

/// <summary>
/// Converts client request data into a single archive directory for one workflow identity.
/// </summary>
internal static class WorkflowArchivePathSecurity
{
    /// <summary>
    /// Builds the workflow directory under the fixed archive root without accepting client path input.
    /// </summary>
    internal static string ResolveDirectory(string archiveRoot, string workflowId)
    {
        // TryParse accepts several GUID spellings, but the folder name is rebuilt with "D", so
        // braced or unhyphenated input maps to one hyphenated folder.
        if (!Guid.TryParse(workflowId, out Guid workflowGuid) || workflowGuid == Guid.Empty)
            throw new InvalidDataException("A valid workflow identity is required for its archive.");

        // Normalizing the root first makes the returned directory absolute, which the parent
        // comparison in ResolveVersion relies on.
        string normalizedRoot = Path.GetFullPath(archiveRoot);
        string normalizedDirectory = Path.GetFullPath(Path.Combine(normalizedRoot, workflowGuid.ToString("D")));
        // A path that does not exist yet passes this check and is still returned.
        RejectReparsePoint(normalizedRoot);
        RejectReparsePoint(normalizedDirectory);
        return normalizedDirectory;
    }

    /// <summary>
    /// Builds the archived version path using only a direct filename from the selected workflow directory.
    /// </summary>
    internal static string ResolveVersion(string archiveRoot, string workflowId, string versionId)
    {
        // "v1.hl7Workflow" passes; "../v1.hl7Workflow" fails the separator test and "v1.txt" fails
        // the extension test, which ignores case.
        if (string.IsNullOrWhiteSpace(versionId) ||
            versionId.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 ||
            versionId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            !string.Equals(versionId, Path.GetFileName(versionId), StringComparison.Ordinal) ||
            !string.Equals(Path.GetExtension(versionId), ".hl7Workflow", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A valid archived workflow version filename is required.");
        }

        string workflowDirectory = ResolveDirectory(archiveRoot, workflowId);
        string normalizedVersion = Path.GetFullPath(Path.Combine(workflowDirectory, versionId));
        // The parent comparison ignores case.
        if (!string.Equals(Path.GetDirectoryName(normalizedVersion), workflowDirectory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The archive version must remain within its workflow directory.");

        // Only the file itself is checked here, because ResolveDirectory already checked both
        // folders.
        RejectReparsePoint(normalizedVersion);
        return normalizedVersion;
    }

    private static void RejectReparsePoint(string path)
    {
        // Directory symlink checks prevent following a linked root or version into another filesystem tree.
        if ((File.Exists(path) || Directory.Exists(path)) &&
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Linked paths are not valid workflow archive targets.");
        }
    }
}
