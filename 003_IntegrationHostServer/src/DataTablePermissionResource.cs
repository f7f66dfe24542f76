/*
 * The canonical resource ids of tables in permission policy. A lookup table is one file name
 * without its .csv extension; a data table, or a directory of data tables, is a relative path of
 * such names joined with '/' (a '\' is read as '/'). Anything else - empty parts, '.' or '..',
 * characters a file name can't hold, spaces around a part - is refused with ArgumentException.
 */
using System;
using System.IO;
using System.Linq;

namespace IntegrationHost.Authorization;

public static class DataTablePermissionResource
{
    public static string ForLookupTable(string name) => Part(WithoutExtension(name));

    public static string ForDataTable(string name) => Path(WithoutExtension((name ?? string.Empty).Replace('\\', '/')));

    public static string ForDataTableDirectory(string name) => Path((name ?? string.Empty).Replace('\\', '/'));

    static string WithoutExtension(string name)
        => name != null && name.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;

    static string Path(string name) => string.Join("/", (name ?? string.Empty).Split('/').Select(Part));

    static string Part(string part)
    {
        if (string.IsNullOrWhiteSpace(part) || part == "." || part == ".." || part.Trim() != part || part.Contains('/') || part.Contains('\\')
            || part.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0 || part.Any(char.IsControl))
            throw new ArgumentException("The table name '" + part + "' is not valid.");
        return part;
    }
}
