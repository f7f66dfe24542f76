/*
 * Records a browser audit outcome; AppliedAndStored is its only member and is numbered one.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpBrowserAuditOutcome
    {
        AppliedAndStored = 1,
    }
}
