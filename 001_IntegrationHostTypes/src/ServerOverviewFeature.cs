/*
 * Holds the fixed strings the management API exchanges with the browser: feature flags, table kind
 * discriminators, and the outcomes of database-backed table changes. Every value equals its member
 * name. Because each is const, its value is compiled into every caller, so changing one needs all
 * consumers rebuilt.
 */
namespace IntegrationHost.Types
{
    // Stable feature identifiers returned by the management GET so the
    // browser can choose a server-backed action without parsing version text
    // or inferring runtime support from the server version number.
    public static class ServerOverviewFeatures
    {
        public const string ExactTableResolution = "ExactTableResolution";
    }

    // Stable WireType discriminator values used by classic Lookup Tables and
    // Data Tables when a management operation identifies one table exactly.
    public static class ServerOverviewTableKinds
    {
        /// <summary>
        /// Only these two values identify a table kind; any other text matches neither of them.
        /// </summary>
        public const string LookupTable = "LookupTable";
        public const string DataTable = "DataTable";
    }

    // Database-backed table mutation lifecycle labels. File providers do
    // not invent these values; they report a non-persistent file operation timing.
    public static class ServerOverviewTableOutcomes
    {
        public const string Unchanged = "Unchanged";
        public const string Created = "Created";
        public const string Replaced = "Replaced";
        public const string Restored = "Restored";
        public const string Removed = "Removed";
    }
}
