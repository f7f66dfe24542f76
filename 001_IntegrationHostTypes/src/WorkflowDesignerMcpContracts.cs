/*
 * Plain data classes with no logic: an inspection snapshot, validation results and issues, and
 * request and response shapes for a global-variable definition catalog and a workflow-variable
 * collision check. Every member is a public get/set property, so whatever code fills an instance
 * decides its contents. Defaults give empty strings and empty arrays instead of null, so a freshly
 * built instance can be read without null checks. The exceptions are AuthoringReceipt, which has
 * no initializer, and the Guid and enum members, which take their zero values.
 */
using System;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Every collection is an array that starts empty rather than null, so a reader can enumerate
    /// any of them unless a caller assigns null explicitly.
    /// </summary>
    public sealed class WorkflowDesignerMcpInspectionResult
    {
        /// <summary>
        /// Defaults to 2, the same default used by every class here that declares a SchemaVersion.
        /// </summary>
        public int SchemaVersion { get; set; } = 2;
        public string WorkflowName { get; set; } = string.Empty;

        public bool AllowMessageDataSharing { get; set; }
        /// <summary>
        /// SessionVersion and DocumentVersion are separate longs that start at 0, and nothing in
        /// this class ties one to the other.
        /// </summary>
        public long SessionVersion { get; set; }
        public long DocumentVersion { get; set; }
        /// <summary>
        /// These counts are independent of the array lengths, so nothing here keeps ActivityCount
        /// equal to Activities.Length. Whoever fills the result must set both.
        /// </summary>
        public int ActivityCount { get; set; }
        public int ConnectionCount { get; set; }
        public int WorkflowVariableCount { get; set; }
        public bool HasSelectedActivity { get; set; }
        /// <summary>
        /// Starts as a fresh empty summary even when HasSelectedActivity is false, so test the flag
        /// rather than checking for null.
        /// </summary>
        public WorkflowDesignerMcpActivitySummary SelectedActivity { get; set; } = new WorkflowDesignerMcpActivitySummary();
        public WorkflowDesignerMcpActivitySummary[] Activities { get; set; } = Array.Empty<WorkflowDesignerMcpActivitySummary>();
        public WorkflowDesignerMcpMappingFieldSummary[] MappingFields { get; set; } = Array.Empty<WorkflowDesignerMcpMappingFieldSummary>();
        public WorkflowDesignerMcpDataTableSummary[] DataTables { get; set; } = Array.Empty<WorkflowDesignerMcpDataTableSummary>();
        public WorkflowDesignerMcpAuthoringItemSummary[] AuthoringItems { get; set; } =
            Array.Empty<WorkflowDesignerMcpAuthoringItemSummary>();
        public WorkflowDesignerMcpTemplateSlotSummary[] TemplateSlots { get; set; } =
            Array.Empty<WorkflowDesignerMcpTemplateSlotSummary>();
        public WorkflowDesignerMcpNamedTemplateSetSummary[] NamedTemplateSets { get; set; } =
            Array.Empty<WorkflowDesignerMcpNamedTemplateSetSummary>();
        public WorkflowDesignerMcpTransformerHostSummary[] TransformerHosts { get; set; } =
            Array.Empty<WorkflowDesignerMcpTransformerHostSummary>();
        public WorkflowDesignerMcpFilterSetSummary[] FilterSets { get; set; } =
            Array.Empty<WorkflowDesignerMcpFilterSetSummary>();
        public WorkflowDesignerMcpCustomTransformerDeclarationSummary[] CustomTransformerDeclarations { get; set; } =
            Array.Empty<WorkflowDesignerMcpCustomTransformerDeclarationSummary>();
        public WorkflowDesignerMcpCustomActivityDeclarationSummary[] CustomActivityDeclarations { get; set; } =
            Array.Empty<WorkflowDesignerMcpCustomActivityDeclarationSummary>();
        public WorkflowDesignerMcpGlobalVariableDefinition[] GlobalVariableDefinitions { get; set; } =
            Array.Empty<WorkflowDesignerMcpGlobalVariableDefinition>();
        public WorkflowDesignerMcpWorkflowVariableSummary[] WorkflowVariables { get; set; } =
            Array.Empty<WorkflowDesignerMcpWorkflowVariableSummary>();
        public WorkflowDesignerMcpFormatterTargetSummary[] FormatterTargets { get; set; } =
            Array.Empty<WorkflowDesignerMcpFormatterTargetSummary>();
        public WorkflowDesignerMcpLookupTableSummary[] LookupTables { get; set; } =
            Array.Empty<WorkflowDesignerMcpLookupTableSummary>();
        public WorkflowDesignerMcpMllpSenderSettingsSummary[] MllpSenderSettings { get; set; } =
            Array.Empty<WorkflowDesignerMcpMllpSenderSettingsSummary>();
        public WorkflowDesignerMcpActivityConfigurationSummary[] ActivityConfigurations { get; set; } =
            Array.Empty<WorkflowDesignerMcpActivityConfigurationSummary>();

        /// <summary>
        /// Only eleven collections have their own truncation flag. Activities, TemplateSlots,
        /// WorkflowVariables, MllpSenderSettings and ActivityConfigurations have none. IsTruncated
        /// and AppliedLimit are set separately, and none of these flags is derived from another.
        /// </summary>
        public bool MappingFieldsTruncated { get; set; }
        public bool DataTablesTruncated { get; set; }
        public bool AuthoringItemsTruncated { get; set; }
        public bool NamedTemplateSetsTruncated { get; set; }
        public bool TransformerHostsTruncated { get; set; }
        public bool FilterSetsTruncated { get; set; }
        public bool CustomTransformerDeclarationsTruncated { get; set; }
        public bool CustomActivityDeclarationsTruncated { get; set; }
        public bool GlobalVariableDefinitionsTruncated { get; set; }
        public bool FormatterTargetsTruncated { get; set; }
        public bool LookupTablesTruncated { get; set; }
        public bool IsTruncated { get; set; }
        public int AppliedLimit { get; set; }
        /// <summary>
        /// Has no initializer, so unlike the other reference-typed members it stays null until
        /// assigned.
        /// </summary>
        public WorkflowDesignerMcpInspectionReceipt AuthoringReceipt { get; set; }
    }

    /// <summary>
    /// All strings default to empty, and Severity defaults to the value 0 of its enum type when not
    /// set.
    /// </summary>
    public sealed class WorkflowDesignerMcpValidationIssue
    {
        public WorkflowDesignerMcpValidationSeverity Severity { get; set; }
        public string OpaqueReference { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Area { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string FieldKey { get; set; } = string.Empty;
        public string RedactedMessage { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpValidationResult
    {
        public int SchemaVersion { get; set; } = 2;
        public long SessionVersion { get; set; }
        public long DocumentVersion { get; set; }
        /// <summary>
        /// IsValid is stored independently of Issues, so an instance can report valid while still
        /// holding issues unless the filling code prevents it.
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// IssueCount is a separate field from Issues.Length and is not computed from the array.
        /// </summary>
        public int IssueCount { get; set; }
        public bool IsTruncated { get; set; }
        public WorkflowDesignerMcpValidationIssue[] Issues { get; set; } = Array.Empty<WorkflowDesignerMcpValidationIssue>();
    }

    /// <summary>
    /// Extends the source definition's three fields with OpaqueReference, CompatibleUsages and
    /// Fingerprint, each starting empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpGlobalVariableDefinition
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string CanonicalName { get; set; } = string.Empty;
        public WorkflowDesignerMcpGlobalVariablePurpose Purpose { get; set; }
        public bool IsBuiltIn { get; set; }
        public WorkflowDesignerMcpGlobalVariableCompatibleUsage[] CompatibleUsages { get; set; } =
            Array.Empty<WorkflowDesignerMcpGlobalVariableCompatibleUsage>();
        public string Fingerprint { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpGlobalVariableCatalogResult
    {
        public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// CatalogVersion defaults to 3 here and in the catalog response, separately from
        /// SchemaVersion.
        /// </summary>
        public int CatalogVersion { get; set; } = 3;
        public long SessionVersion { get; set; }
        public WorkflowDesignerMcpGlobalVariableDefinition[] Definitions { get; set; } =
            Array.Empty<WorkflowDesignerMcpGlobalVariableDefinition>();
        public int DefinitionCount { get; set; }
        public bool IsTruncated { get; set; }
    }

    public sealed class WorkflowDesignerMcpGlobalVariableDefinitionCatalogRequest
    {
        public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// Each Guid here defaults to Guid.Empty when the caller does not assign it.
        /// </summary>
        public Guid GrantId { get; set; }
        public Guid PageInstanceId { get; set; }
        public Guid BrowserSessionId { get; set; }
    }

    /// <summary>
    /// Carries a subset of the fields of the full definition type. It lacks OpaqueReference,
    /// CompatibleUsages and Fingerprint.
    /// </summary>
    public sealed class WorkflowDesignerMcpGlobalVariableSourceDefinition
    {
        public string CanonicalName { get; set; } = string.Empty;
        public WorkflowDesignerMcpGlobalVariablePurpose Purpose { get; set; }
        public bool IsBuiltIn { get; set; }
    }

    public sealed class WorkflowDesignerMcpGlobalVariableDefinitionCatalogResponse
    {
        public int SchemaVersion { get; set; } = 2;
        public int CatalogVersion { get; set; } = 3;
        /// <summary>
        /// StatusCode is a free-form string defaulting to empty, and the class places no limit on
        /// its values.
        /// </summary>
        public string StatusCode { get; set; } = string.Empty;
        public WorkflowDesignerMcpGlobalVariableSourceDefinition[] Definitions { get; set; } =
            Array.Empty<WorkflowDesignerMcpGlobalVariableSourceDefinition>();
        /// <summary>
        /// DefinitionCount is set independently of Definitions.Length, just as in the catalog
        /// result type.
        /// </summary>
        public int DefinitionCount { get; set; }
        public bool IsTruncated { get; set; }
    }

    public sealed class WorkflowDesignerMcpGlobalVariableCollisionRequest
    {
        public int SchemaVersion { get; set; } = 2;
        public Guid GrantId { get; set; }
        public Guid PageInstanceId { get; set; }
        public Guid BrowserSessionId { get; set; }
        /// <summary>
        /// Starts as an empty string, and this class performs no check on the name before it is
        /// sent.
        /// </summary>
        public string WorkflowVariableName { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpGlobalVariableCollisionResponse
    {
        public int SchemaVersion { get; set; } = 2;
        /// <summary>
        /// StatusCode is an unrestricted string that defaults to empty, as in the catalog response.
        /// </summary>
        public string StatusCode { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false, so a response built without setting it reports no collision.
        /// </summary>
        public bool HasCollision { get; set; }
    }
}
