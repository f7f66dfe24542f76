/*
 * Sets the numeric limits, schema versions, statuses and diagnostic codes for tracing code
 * actions. The limits are compile-time constants, so code that reads them gets the number fixed at
 * build time.
 */
namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpSafeCodeTraceContract
    {
        public const int SchemaVersion = 1;
        public const int AttestationSchemaVersion = 1;
        public const int MaxActionCount = 32;
        /// <summary>
        /// 262144 is eight times the 32768-byte per-source cap in the policy contract. Thirty-two
        /// actions at full size would total 1048576 bytes, so this aggregate cap is reached first.
        /// </summary>
        public const int MaxAggregateSourceUtf8Bytes = 262144;
        public const int MaxAggregateAssignmentCount = 256;
        public const int MaxOpaqueReferenceLength = 96;
        public const int MaxIdentityTextLength = 512;
        public const int MaxGlobalDefinitionCount = 512;
        public const int MaxGlobalDefinitionNameLength = 200;
        public const int MaxGlobalDefinitionNameUtf8Bytes = 800;
        public const int MaxIdempotencyEntries = 256;
    }

    public enum WorkflowDesignerMcpSafeCodeTraceStatus
    {
        Completed = 1,
        Rejected = 2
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
}
