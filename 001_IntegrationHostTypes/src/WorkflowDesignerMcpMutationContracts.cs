/*
 * Fixes the limits, version numbers and reference prefixes for compiling restricted code under a
 * policy, together with its status and diagnostic values.
 */
namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpSafeCodePolicyContract
    {
        /// <summary>
        /// Aliases the trace contract's schema version, so the two contracts always carry the same
        /// number and changing the trace value changes this one too.
        /// </summary>
        public const int SchemaVersion = WorkflowDesignerMcpSafeCodeTraceContract.SchemaVersion;
        public const int PolicyVersion = 1;
        /// <summary>
        /// Evaluates to 32768 bytes of UTF-8 source.
        /// </summary>
        public const int MaxSourceUtf8Bytes = 32 * 1024;
        public const int MaxSyntaxNodeCount = 1024;
        public const int MaxSyntaxDepth = 64;
        public const int MaxStatementCount = 32;
        public const int MaxStringLiteralLength = 4096;
        public const int MaxVariableNameLength = 200;
        public const int MaxHl7PathLength = 64;
        public const string LocalActionReferencePrefix = "localcode1_";
        public const string LocalAuthoringReceiptPrefix = "localauthoring1_";
    }

    public enum WorkflowDesignerMcpSafeCodePolicyStatus
    {
        Compiled = 1,
        Rejected = 2
    }

    public enum WorkflowDesignerMcpSafeCodePolicyDiagnosticCode
    {
        None = 0,
        InvalidSource = 1,
        ResourceLimitExceeded = 2,
        UnsupportedSyntax = 3,
        InvalidVariableName = 4,
        InvalidHl7Path = 5
    }
}
