/*
 * Gives the two page retirement stages, with StopIntake first at zero.
 */
namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpPageRetirementStage
    {
        StopIntake = 0,
        FinalizeAfterDisposition = 1
    }
}
