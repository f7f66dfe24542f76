/*
 * Plain data shapes for reading and editing a workflow draft, with no behaviour of their own. The
 * response lists the draft's nodes. The update request inherits the draft ID and expected
 * revisions from the version request and adds a list of changes. String properties default to
 * empty strings and lists to empty lists, so a new object never holds null for them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    public sealed class WorkflowSafeDraftResponse
    {
        public Guid WorkflowId { get; set; }
        public string ServerId { get; set; } = string.Empty;
        public string DraftId { get; set; } = string.Empty;
        public string BaseRevision { get; set; } = string.Empty;
        public long DraftRevision { get; set; }
        public bool HasChanges { get; set; }
        public bool CanPublish { get; set; }
        public bool IsStale { get; set; }
        public List<WorkflowSafeDraftNode> Nodes { get; set; } = new List<WorkflowSafeDraftNode>();
    }

    public sealed class WorkflowSafeDraftNode
    {
        public string NodeId { get; set; } = string.Empty;
        public string ParentNodeId { get; set; } = string.Empty;
        public string KindLabel { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public bool CanSetEnabled { get; set; }
        public bool CanMove { get; set; }
        public int Order { get; set; }
        /// <summary>
        /// Nullable settings can be null in JSON, which keeps an absent value apart from zero or
        /// false.
        /// </summary>
        public int? Port { get; set; }
        public bool? KeepConnectionOpen { get; set; }
        public int? TimeoutSeconds { get; set; }
    }

    public class WorkflowSafeDraftVersionRequest
    {
        public string DraftId { get; set; } = string.Empty;
        public long ExpectedDraftRevision { get; set; }
        public string ExpectedBaseRevision { get; set; } = string.Empty;
    }

    /// <summary>
    /// Inherits DraftId, ExpectedDraftRevision and ExpectedBaseRevision, so an update carries the
    /// same version fields as a plain version request.
    /// </summary>
    public sealed class WorkflowSafeDraftUpdateRequest : WorkflowSafeDraftVersionRequest
    {
        public List<WorkflowSafeDraftChange> Changes { get; set; } = new List<WorkflowSafeDraftChange>();
    }

    public sealed class WorkflowSafeDraftChange
    {
        public WorkflowSafeDraftOperation Operation { get; set; }
        public string NodeId { get; set; } = string.Empty;
        public string AnchorNodeId { get; set; } = string.Empty;
        public bool? Enabled { get; set; }
        public int? Port { get; set; }
        public bool? KeepConnectionOpen { get; set; }
        public int? TimeoutSeconds { get; set; }
    }
}
