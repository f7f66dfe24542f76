/*
 * Holds one stored draft: the identifiers and revisions that every node token is bound to, the
 * base64 HMAC key, and the original and edited workflow JSON that the projector compares and
 * merges.
 */
using System;

namespace IntegrationHost.Server;

sealed class WorkflowSafeDraftRecord
{
    public int SchemaVersion { get; set; } = 1;
    public string ServerId { get; set; } = string.Empty;
    public string OwnerKey { get; set; } = string.Empty;
    public Guid WorkflowId { get; set; }
    public string DraftId { get; set; } = string.Empty;
    public string BaseRevision { get; set; } = string.Empty;
    public long Revision { get; set; }
    public string TokenSecret { get; set; } = string.Empty;
    public string OriginalJson { get; set; } = string.Empty;
    public string CandidateJson { get; set; } = string.Empty;
}
