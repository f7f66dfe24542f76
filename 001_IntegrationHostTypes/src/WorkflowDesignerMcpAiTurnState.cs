/*
 * Holds a stored AI turn's state; Idle is zero, so an unset value reads as Idle, and stored
 * numbers must stay fixed.
 */
namespace IntegrationHost.Types
{
    // Stored durable AI-turn lifecycle. Receipt-backed mixed operations
    // intentionally reuse the existing receipt-backed lifecycle wire value.
    public enum WorkflowDesignerMcpAiTurnState
    {
        Idle = 0,
        Acquiring = 1,
        Active = 2,
        Cancelling = 3,
        AwaitingDisposition = 4,
        Paused = 5,
        RecoveryRequired = 6,
    }
}
