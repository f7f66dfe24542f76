/*
 * Fixes the preview trace schema version at 3 and the sample catalogue version at 1.
 */
namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpPreviewTraceContract
    {
        public const int SchemaVersion = 3;
        public const int SampleCatalogVersion = 1;
    }
}
