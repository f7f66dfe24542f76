/*
 * Sets the limits for a whole safe-code trace, which sit above the per-action policy limits, with
 * the codes and two outcomes a trace reports.
 */
namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpSafeCodeTraceContract
    {
        public const int SchemaVersion = 1;
        public const int AttestationSchemaVersion = 1;
        public const int MaxActionCount = 32;
        /// <summary>
        /// 8 * 32 * 1024 is 262144 bytes, eight times the 32768-byte source limit for one action.
        /// </summary>
        public const int MaxAggregateSourceUtf8Bytes = 8 * 32 * 1024;
        public const int MaxAggregateAssignmentCount = 8 * 32;
        public const int MaxOpaqueReferenceLength = 96;
        public const int MaxIdentityTextLength = 512;
        public const int MaxGlobalDefinitionCount = 512;
        public const int MaxGlobalDefinitionNameLength = 200;
        /// <summary>
        /// 200 * 4 gives 800 bytes, and a UTF-8 encoding never needs more than four bytes per
        /// character, so any 200-character name fits.
        /// </summary>
        public const int MaxGlobalDefinitionNameUtf8Bytes = MaxGlobalDefinitionNameLength * 4;
        public const int MaxIdempotencyEntries = 64 * 4;
    }

    public enum WorkflowDesignerMcpSafeCodeTraceDiagnosticCode
    {
        None = 0,
        InvalidRequest = 1,
        ResourceLimitExceeded = 2,
        AttestationMismatch = 3,
        IdempotencyConflict = 4,
        PolicyRejected = 5,
        GlobalVariableCatalogUnavailable = 6,
        GlobalVariableCollision = 7,
        InvalidSample = 8
    }

    public enum WorkflowDesignerMcpSafeCodeTraceStatus
    {
        Completed = 1,
        Rejected = 2
    }
}
