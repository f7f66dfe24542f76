/*
 * Bounds a formatter inspection to 512 targets and 128 lookup tables per result, and caps slice
 * positions at 1000000.
 */
namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpFormatterContract
    {
        // Each inspection returns a bounded target/lookup projection with
        // structural metadata and marks each bounded list exhaustive or truncated.
        // Legacy slice behavior supports zero and positive offsets 0-1000000.
        public const int MaximumTargetsPerInspection = 512;
        public const int MaximumLookupTablesPerInspection = 128;
        public const int MaximumSlicePosition = 1000000;
    }
}
