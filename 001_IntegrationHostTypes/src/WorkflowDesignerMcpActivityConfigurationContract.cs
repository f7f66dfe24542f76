/*
 * Fixes the schema version and size limits for read-only activity configuration inspection. Limits
 * ending in Characters count characters, and those ending in Utf8Bytes count encoded bytes, which
 * differ for non-ASCII text. Per-activity limits sit inside the per-inspection totals.
 */
namespace IntegrationHost.Types
{
    // Versioned public diagnostic contract for read-only activity configuration
    // inspection. This schema and limit surface remains stable for traceability.
    public static class WorkflowDesignerMcpActivityConfigurationContract
    {
        public const int SchemaVersion = 1;

        public const int MaximumActivitiesPerInspection = 256;
        public const int MaximumFieldsPerActivity = 128;
        /// <summary>
        /// At 128 fields each, only eight full activities fit this 1024 total, so it binds long
        /// before the 256-activity limit does.
        /// </summary>
        public const int MaximumFieldsPerInspection = 1024;
        public const int MaximumCustomParameterFieldsPerActivity = 64;
        public const int MaximumDisplayLabelCharacters = 160;
        public const int MaximumTextValueUtf8Bytes = 16384;
        public const int MaximumCustomParameterValueUtf8Bytes = 4096;
        public const int MaximumCustomParameterOptions = 128;
        public const int MaximumCustomParameterOptionUtf8Bytes = 1024;
        /// <summary>
        /// 256 * 1024 is 262144 bytes, shared by all constraint text in one inspection; the
        /// fingerprint material limit below works out to 65536.
        /// </summary>
        public const int MaximumConstraintTextUtf8BytesPerInspection = 256 * 1024;
        public const int MaximumFingerprintMaterialUtf8Bytes = 64 * 1024;
        public const int MaximumFingerprintMaterialNodes = 2048;
        public const int MaximumFingerprintMaterialDepth = 64;
        public const int MaximumOpaqueReferenceCharacters = 192;
        public const int MaximumFingerprintCharacters = 128;

        public const int MaximumCollectionNameCharacters = 256;
        public const int MaximumCollectionLiteralUtf8Bytes = 4096;
        public const int MaximumFileHeaderUtf8Bytes = 4096;
        public const int MaximumCollectionTargetsPerField = 256;

        public const string DummyBearerAuthorizationValue = "Bearer dummy-test-token";
    }
}
