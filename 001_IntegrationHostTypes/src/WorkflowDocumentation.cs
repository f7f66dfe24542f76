/*
 * Plain data shapes for a workflow's documentation: the summary lists the workflow's stages in
 * order (receiver first) with their facts and network endpoints; the full form carries the
 * rendered HTML. Strings default to empty and lists to empty lists.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public sealed class WorkflowDocumentationSummary
    {
        public Guid WorkflowId { get; set; }
        public string Revision { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public List<WorkflowDocumentationStage> Stages { get; set; } = new List<WorkflowDocumentationStage>();
    }

    public sealed class WorkflowDocumentationStage
    {
        public int Position { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool Disabled { get; set; }
        public List<string> Facts { get; set; } = new List<string>();
        public List<WorkflowDocumentationEndpoint> Endpoints { get; set; } = new List<WorkflowDocumentationEndpoint>();
    }

    public sealed class WorkflowDocumentationEndpoint
    {
        /// <summary>In or Out.</summary>
        public string Direction { get; set; } = string.Empty;
        public string Protocol { get; set; } = string.Empty;
        /// <summary>Host, Loopback, AllIPv4, AllIPv6, AnyHostName, IntegrationHost, Dynamic or Unresolved.</summary>
        public string HostKind { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int? Port { get; set; }
        public bool? Tls { get; set; }
        public string Path { get; set; } = string.Empty;
        public string Method { get; set; } = string.Empty;
    }

    public sealed class WorkflowDocumentationFull
    {
        public Guid WorkflowId { get; set; }
        public string Revision { get; set; } = string.Empty;
        public string Html { get; set; } = string.Empty;
    }

    /// <summary>A workflow's document as the designer opens it: its revision and its workflow file JSON.</summary>
    public sealed class WorkflowDesignerDocumentResponse
    {
        public string Revision { get; set; } = string.Empty;
        public string WorkflowPatternJson { get; set; } = string.Empty;
    }
}
