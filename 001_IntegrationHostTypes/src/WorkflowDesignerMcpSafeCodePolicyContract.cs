/*
 * Fixes the version numbers and size limits for the safe-code policy, with the codes it gives when
 * source is rejected and its two outcomes.
 */
namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpSafeCodePolicyContract
    {
        public const int SchemaVersion = 1;
        public const int PolicyVersion = 1;
        /// <summary>
        /// 32 * 1024 gives 32768 bytes, counted on the UTF-8 encoding, so non-ASCII text uses up
        /// the limit faster than its character count suggests.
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

    public enum WorkflowDesignerMcpSafeCodePolicyDiagnosticCode
    {
        None = 0,
        InvalidSource = 1,
        ResourceLimitExceeded = 2,
        UnsupportedSyntax = 3,
        InvalidVariableName = 4,
        InvalidHl7Path = 5
    }

    public enum WorkflowDesignerMcpSafeCodePolicyStatus
    {
        /// <summary>
        /// Status has no zero member, so a default value of this enum is neither Compiled nor
        /// Rejected.
        /// </summary>
        Compiled = 1,
        Rejected = 2
    }
}
