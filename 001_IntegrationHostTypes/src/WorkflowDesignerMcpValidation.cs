/*
 * Describes one validation run: a result stamped with session and document versions, holding
 * issues that each carry a severity, a code, a location and a redacted message.
 */
using System;

namespace IntegrationHost.Types
{
    public sealed class WorkflowDesignerMcpValidationIssue
    {
        /// <summary>
        /// Severity reads as the enum's zero value when a producer leaves it unset.
        /// </summary>
        public WorkflowDesignerMcpValidationSeverity Severity { get; set; }
        public string OpaqueReference { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        /// <summary>Validation-code category, with no source-specific message text.</summary>
        public string Category { get; set; } = string.Empty;
        /// <summary>Location category such as document, slot, field, workflow variable, or resource.</summary>
        public string Area { get; set; } = string.Empty;
        /// <summary>Opaque activity this issue concerns; empty for document-level issues.</summary>
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>Location-specific stable key such as Transformations/Value/Type; never display label text.</summary>
        public string FieldKey { get; set; } = string.Empty;
        /// <summary>Redacted diagnostic; never raw template, payload, XML, path, name, or credential text.</summary>
        public string RedactedMessage { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpValidationResult
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public long SessionVersion { get; set; }
        public long DocumentVersion { get; set; }
        /// <summary>
        /// IsValid, IssueCount and IsTruncated are set independently of Issues. Nothing here
        /// derives IsValid from the issue list or keeps IssueCount equal to Issues.Length.
        /// </summary>
        public bool IsValid { get; set; }
        public int IssueCount { get; set; }
        public bool IsTruncated { get; set; }
        public WorkflowDesignerMcpValidationIssue[] Issues { get; set; } = Array.Empty<WorkflowDesignerMcpValidationIssue>();
    }
}
