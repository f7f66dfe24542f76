/*
 * Builds a catalog of the CSV tables on disk that table permissions can cover, using only file and
 * directory names and never reading file contents. Lookup tables come from one flat directory.
 * Data tables come from three roots searched recursively, with ids as slash-separated relative
 * paths. A name is kept only if DataTablePermissionResource returns it unchanged as its canonical
 * form, and reparse points are skipped throughout. The same rules let ResolveExistingFile map an
 * id back to a real file, step by step, without following links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DravaZo.Functions;
using IntegrationHost.Authorization;
using IntegrationHost.Types;

namespace IntegrationHost.Server;

/// <summary>
/// Lists real CSV-backed tables for manual table permissions without
/// reading or exposing row contents.
/// </summary>
internal static class PermissionTableResourceCatalog
{
    /// <summary>
    /// Counts catalog scans; Interlocked keeps the count exact when requests scan concurrently.
    /// </summary>
    internal static int CatalogScans;
    /// <summary>
    /// Both roots are recomputed on every access from TableProgramDataPath.
    /// </summary>
    internal static string DataTableRoot => Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "DataTables");

    internal static string LookupTableRoot => Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "LookupTables");

    internal static List<PermissionResourceOption> GetResources(string serverId)
    {
        // Lookup and data tables are merged and sorted ordinally, so "Zeta" precedes "alpha". A
        // lookup table and a data table with the same id both appear, distinguished by Kind.
        return GetLookupTableFiles().Keys.Select(id => Option(serverId, PermissionResourceKind.LookupTable, id))
            .Concat(GetDataTableFiles().Keys.Select(id => Option(serverId, PermissionResourceKind.DataTable, id)))
            .OrderBy(option => option.Name, StringComparer.Ordinal).ToList();
    }

    private static PermissionResourceOption Option(string serverId, PermissionResourceKind kind, string id)
    {
        return new PermissionResourceOption
        {
            Resource = new PermissionResourceRef { ServerId = serverId, Kind = kind, ResourceId = id },
            Name = id
        };
    }

    internal static Dictionary<string, string> GetLookupTableFiles()
    {
        Interlocked.Increment(ref CatalogScans);
        return EnumerateTables(LookupTableRoot, false);
    }

    internal static Dictionary<string, string> GetDataTableFiles()
    {
        Interlocked.Increment(ref CatalogScans);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        // Roots are scanned in this order and TryAdd keeps the first path seen, so DataTableRoot
        // wins over the built-in directory, which wins over the development directory.
        foreach (string directory in new[] { DataTableRoot, DataTableController.BuiltInDataTablesDirectory(), DataTableController.DevelopmentDataTablesDirectory() })
            foreach (var file in EnumerateTables(directory, true)) files.TryAdd(file.Key, file.Value);
        return files;
    }

    internal static Dictionary<string, string> EnumerateTables(string root, bool recursive)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        // The prefix builds the id from the walk path, so Sub/Orders.csv yields "Sub/Orders" with
        // forward slashes on any platform.
        void Walk(string directory, string prefix)
        {
            foreach (string path in Directory.EnumerateFiles(directory))
            {
                // The extension test ignores case, so Orders.CSV is included.
                if (IsLink(path) || !string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase)) continue;
                string id = Path.GetFileNameWithoutExtension(path), relative = prefix + id;
                try
                {
                    // An id survives only if canonicalizing it changes nothing; names the
                    // validator rejects with ArgumentException are skipped silently.
                    string canonical = recursive ? DataTablePermissionResource.ForDataTable(relative) : DataTablePermissionResource.ForLookupTable(relative);
                    if (string.Equals(relative, canonical, StringComparison.Ordinal)) files.TryAdd(relative, path);
                }
                catch (ArgumentException) { }
            }
            // Lookup tables are flat, so subdirectories are never entered for them.
            if (!recursive) return;
            foreach (string child in Directory.EnumerateDirectories(directory)) if (!IsLink(child)) Walk(child, prefix + Path.GetFileName(child) + "/");
        }
        // A missing or linked root yields an empty result rather than an error.
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || IsLink(root)) return files;
        Walk(root, string.Empty);
        return files;
    }

    /// <summary>
    /// Directories from all three roots are merged, deduplicated ordinally and sorted.
    /// </summary>
    internal static List<string> GetDataTableDirectories() =>
        new[] { DataTableRoot, DataTableController.BuiltInDataTablesDirectory(), DataTableController.DevelopmentDataTablesDirectory() }
            .SelectMany(EnumerateTableDirectories).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();

    internal static List<string> EnumerateTableDirectories(string root)
    {
        var directories = new List<string>();
        void Walk(string directory, string prefix)
        {
            foreach (string child in Directory.EnumerateDirectories(directory))
            {
                if (IsLink(child)) continue;
                string relative = prefix + Path.GetFileName(child);
                // A non-canonical directory is skipped together with its whole subtree, since the
                // recursive walk below is never reached for it.
                try { if (!string.Equals(relative, DataTablePermissionResource.ForDataTableDirectory(relative), StringComparison.Ordinal)) continue; }
                catch (ArgumentException) { continue; }
                directories.Add(relative);
                Walk(child, relative + "/");
            }
        }
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || IsLink(root)) return directories;
        Walk(root, string.Empty);
        return directories;
    }

    /// <summary>
    /// Resolves an id one segment at a time with ordinal name matching, so "sub/orders" will not
    /// find Sub/Orders.csv even on a case-insensitive file system. At every level a linked
    /// directory or file is rejected, and the method returns null as soon as a segment is missing.
    /// </summary>
    internal static string ResolveExistingFile(string root, string resourceId)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root) || IsLink(root)) return null;
        var parts = resourceId.Split('/');
        string directory = root;
        for (int i = 0; i < parts.Length - 1; i++)
            if ((directory = Directory.EnumerateDirectories(directory).FirstOrDefault(path =>
                string.Equals(Path.GetFileName(path), parts[i], StringComparison.Ordinal) && !IsLink(path))) == null) return null;
        return Directory.EnumerateFiles(directory).FirstOrDefault(path => !IsLink(path) &&
            string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(Path.GetFileNameWithoutExtension(path), parts[parts.Length - 1], StringComparison.Ordinal));
    }

    /// <summary>
    /// Any reparse point counts as a link, which covers both symbolic links and junctions.
    /// </summary>
    internal static bool IsLink(string path) => (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
