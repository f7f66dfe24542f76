/*
 * Carries the global variable catalog in several shapes: a host request keyed by grant, page and
 * browser session; the server's source-only definitions; and the definitions returned to the
 * assistant. Those returned definitions add an opaque reference, a fingerprint and compatible
 * usages that the source definitions lack. A separate request names one workflow variable, and its
 * response carries a HasCollision flag.
 */
using System;

namespace IntegrationHost.Types
{
    public sealed class WorkflowDesignerMcpGlobalVariableDefinition
    {
        public string OpaqueReference { get; set; } = string.Empty;
        /// <summary>Server-computed fingerprint for host-validated selection. Do not derive it locally.</summary>
        public string Fingerprint { get; set; } = string.Empty;
        public string CanonicalName { get; set; } = string.Empty;
        public WorkflowDesignerMcpGlobalVariablePurpose Purpose { get; set; }
        /// <summary>True only for fixed read-only templates provisioned by workflow analysis.</summary>
        public bool IsBuiltIn { get; set; }
        public WorkflowDesignerMcpGlobalVariableCompatibleUsage[] CompatibleUsages { get; set; } = Array.Empty<WorkflowDesignerMcpGlobalVariableCompatibleUsage>();
    }

    public sealed class WorkflowDesignerMcpGlobalVariableCatalogResult
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        /// <summary>Version of the fixed built-in guidance contract, not additional configured definitions.</summary>
        public int CatalogVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.GlobalVariableCatalogVersion;
        public long SessionVersion { get; set; }
        /// <summary>
        /// DefinitionCount is set separately from Definitions, and nothing here keeps it equal to
        /// Definitions.Length.
        /// </summary>
        public int DefinitionCount { get; set; }
        public bool IsTruncated { get; set; }
        public WorkflowDesignerMcpGlobalVariableDefinition[] Definitions { get; set; } = Array.Empty<WorkflowDesignerMcpGlobalVariableDefinition>();
    }

    /// <summary>
    /// The three identifiers have no initializer, so the caller has to set each one.
    /// </summary>
    public sealed class WorkflowDesignerMcpGlobalVariableDefinitionCatalogRequest
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public Guid GrantId { get; set; }
        public Guid PageInstanceId { get; set; }
        public Guid BrowserSessionId { get; set; }
    }

    /// <summary>Source-only global-variable metadata produced by the server-owned catalog service.</summary>
    public sealed class WorkflowDesignerMcpGlobalVariableSourceDefinition
    {
        public string CanonicalName { get; set; } = string.Empty;
        public WorkflowDesignerMcpGlobalVariablePurpose Purpose { get; set; }
        public bool IsBuiltIn { get; set; }
    }

    public sealed class WorkflowDesignerMcpGlobalVariableDefinitionCatalogResponse
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public string StatusCode { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to catalog version 3, the same constant the catalog result uses, so both report
        /// one number unless the JSON overrides it.
        /// </summary>
        public int CatalogVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.GlobalVariableCatalogVersion;
        public int DefinitionCount { get; set; }
        public bool IsTruncated { get; set; }
        public WorkflowDesignerMcpGlobalVariableSourceDefinition[] Definitions { get; set; } = Array.Empty<WorkflowDesignerMcpGlobalVariableSourceDefinition>();
    }

    public sealed class WorkflowDesignerMcpGlobalVariableCollisionRequest
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public Guid GrantId { get; set; }
        public Guid PageInstanceId { get; set; }
        public Guid BrowserSessionId { get; set; }
        /// <summary>
        /// Starts empty. This class sends the name exactly as given, with no trimming or case
        /// change.
        /// </summary>
        public string WorkflowVariableName { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpGlobalVariableCollisionResponse
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public string StatusCode { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false, so a response deserialized without this field reports no collision.
        /// </summary>
        public bool HasCollision { get; set; }
    }
}
