namespace IntegrationHost.Types
{
    public enum WorkflowDesignerMcpSaveDispatchState
    {
        Ready = 1,
        Dispatching = 2,
        Saved = 3,
        SavedAuditPending = 4,
        OutcomeRecoveryRequired = 5,
        RevisionConflict = 6,
        ValidationConflict = 7,
        AuthorizationConflict = 8,
        WorkflowRunningConflict = 9,
        LicenseConflict = 10,
        Failed = 11,
        CancelledBeforeDispatch = 12
    }
}
