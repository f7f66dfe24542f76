/*
 * Keeps one private draft per owner, server and workflow in a key-value persistence, under a key
 * hashed from those three values, and guards every change with optimistic version checks. Open
 * creates the draft from the live document and revision, Update applies changes to the candidate,
 * Reset rebases onto the live document, and Publish rebuilds the full document and passes it to a
 * publish callback supplied by the caller. Every public operation runs under one static lock
 * shared by all instances, so no other operation in the process can run between a load, its checks
 * and the save. Each changing request must name the current draft id, draft revision and base
 * revision, and any mismatch raises a conflict exception. Stored records are checked again on
 * every load.
 */
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.Types;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

internal sealed class WorkflowSafeDraftStore
{
    /// <summary>
    /// Static, so every store instance in the process waits on the same lock. The check-then-save
    /// sequences below depend on no other operation writing the same record between Load and Save.
    /// </summary>
    private static readonly object Gate = new();
    private readonly IWorkflowSafeDraftPersistence persistence;

    public WorkflowSafeDraftStore(IWorkflowSafeDraftPersistence persistence)
        => this.persistence = persistence ?? throw new ArgumentNullException(nameof(persistence));

    public WorkflowSafeDraftResponse? Read(string ownerKey, string serverId, Guid workflowId, string currentRevision)
    {
        lock (Gate)
        {
            WorkflowSafeDraftRecord? record = Load(ownerKey, serverId, workflowId);
            // Returns null when no draft exists. An existing draft is returned even when the live
            // revision has moved, with IsStale set by Project.
            return record is null ? null : Project(record, currentRevision);
        }
    }

    public WorkflowSafeDraftResponse Open(string ownerKey, string serverId, Guid workflowId, string currentJson, string currentRevision)
    {
        lock (Gate)
        {
            WorkflowSafeDraftRecord? existing = Load(ownerKey, serverId, workflowId);
            // An existing draft takes priority over currentJson, so reopening never discards
            // edits. A stale draft comes back flagged rather than replaced.
            if (existing is not null) return Project(existing, currentRevision);
            ValidateRevision(currentRevision);
            WorkflowSafeDraftProjector.ValidateDocument(currentJson, workflowId);
            // The draft starts with original and candidate equal and a revision of 1. DraftId and
            // the 32-byte random TokenSecret identify this draft generation, and Reset replaces
            // both.
            WorkflowSafeDraftRecord created = new WorkflowSafeDraftRecord
            {
                WorkflowId = workflowId,
                ServerId = serverId,
                OwnerKey = ownerKey,
                DraftId = Guid.NewGuid().ToString("N"),
                BaseRevision = currentRevision,
                TokenSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                OriginalJson = currentJson,
                CandidateJson = currentJson,
                Revision = 1
            };
            Save(created);
            return Project(created, currentRevision);
        }
    }

    public WorkflowSafeDraftResponse Update(string ownerKey, string serverId, Guid workflowId, WorkflowSafeDraftUpdateRequest request, string currentRevision)
    {
        lock (Gate)
        {
            // Update is refused both when the request's expectations are out of date and when the
            // live revision has moved away from the draft's base.
            WorkflowSafeDraftRecord record = RequireVersion(ownerKey, serverId, workflowId, request, currentRevision);
            // The candidate is computed before the record is changed, so if Apply throws, nothing
            // is saved.
            string candidate = WorkflowSafeDraftProjector.Apply(record, request.Changes);
            // checked makes an overflow throw instead of wrapping to a value below 1, which Load
            // would reject.
            record.Revision = checked(record.Revision + 1);
            record.CandidateJson = candidate;
            Save(record);
            return Project(record, currentRevision);
        }
    }

    public WorkflowSafeDraftResponse Reset(string ownerKey, string serverId, Guid workflowId, WorkflowSafeDraftVersionRequest request, string currentJson, string currentRevision)
    {
        lock (Gate)
        {
            WorkflowSafeDraftRecord? existing = Load(ownerKey, serverId, workflowId)
                ?? throw new WorkflowSafeDraftConflictException();
            // Passing the draft's own BaseRevision as the current revision makes the live-revision
            // check always pass, so a stale draft can still be reset. The draft id and both
            // expected revisions must still match.
            WorkflowSafeDraftRecord record = RequireVersion(ownerKey, serverId, workflowId, request, existing.BaseRevision);
            ValidateRevision(currentRevision);
            WorkflowSafeDraftProjector.ValidateDocument(currentJson, workflowId);
            // A fresh DraftId and TokenSecret mean that later requests naming the old draft id
            // fail RequireVersion.
            record.DraftId = Guid.NewGuid().ToString("N");
            record.TokenSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            record.OriginalJson = currentJson;
            record.CandidateJson = currentJson;
            record.BaseRevision = currentRevision;
            // The draft revision keeps counting up instead of returning to 1.
            record.Revision = checked(record.Revision + 1);
            Save(record);
            return Project(record, currentRevision);
        }
    }

    public WorkflowSafeDraftResponse Publish(string ownerKey, string serverId, Guid workflowId, WorkflowSafeDraftVersionRequest request, Func<(string Json, string Revision)> capture, Func<string, string, (string Json, string Revision)> publish)
    {
        if (capture is null || publish is null) throw new ArgumentNullException();
        lock (Gate)
        {
            (string json, string revision) = capture();
            // The live document is captured inside the lock, and the draft must be based on
            // exactly that revision, so a stale draft cannot be published over newer work.
            WorkflowSafeDraftRecord record = RequireVersion(ownerKey, serverId, workflowId, request, revision);
            // What is published is what Reconstruct builds from the draft record and the captured
            // live JSON, with the draft's base revision passed as the expected revision.
            string authoritative = WorkflowSafeDraftProjector.Reconstruct(record, json);
            (string publishedJson, string publishedRevision) = publish(authoritative, record.BaseRevision);
            // The callback's result gets the same checks as any stored revision and document. If
            // either check fails, the record is not saved.
            ValidateRevision(publishedRevision);
            WorkflowSafeDraftProjector.ValidateDocument(publishedJson, workflowId);
            // After publishing, the draft is rebased on the published result and keeps its
            // DraftId, so editing can continue with the returned revisions.
            record.OriginalJson = publishedJson;
            record.CandidateJson = publishedJson;
            record.BaseRevision = publishedRevision;
            record.Revision = checked(record.Revision + 1);
            Save(record);
            return Project(record, publishedRevision);
        }
    }

    /// <summary>
    /// Each field is written as its UTF-8 byte count, a 4-byte int from BinaryWriter, followed by
    /// its bytes, so field boundaries cannot shift. For example, ("ab","c") and ("a","bc") hash
    /// differently. The SHA-256 of the buffer is returned as 64 lowercase hex characters, and a
    /// null field throws.
    /// </summary>
    internal static string HashScope(params string[] fields)
    {
        using MemoryStream buffer = new();
        // The inner using disposes the writer, which flushes it, before the buffer is read.
        // leaveOpen keeps the buffer open.
        using (BinaryWriter writer = new(buffer, Encoding.UTF8, true))
        {
            foreach (string field in fields)
            {
                if (field is null) throw new InvalidDataException("The protected draft scope is invalid.");
                byte[] bytes = Encoding.UTF8.GetBytes(field);
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }
        return Convert.ToHexString(SHA256.HashData(buffer.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// A draft passes only when it exists, the request names its DraftId, both expected revisions
    /// equal the stored ones, and the given live revision equals the stored base. Every failure
    /// raises the same conflict exception. For example, a request expecting draft revision 3 fails
    /// once the stored draft is at 4.
    /// </summary>
    private WorkflowSafeDraftRecord RequireVersion(string ownerKey, string serverId, Guid workflowId, WorkflowSafeDraftVersionRequest request, string currentRevision)
    {
        WorkflowSafeDraftRecord? record = Load(ownerKey, serverId, workflowId);
        if (record is null || request is null || request.DraftId != record.DraftId
            || request.ExpectedDraftRevision != record.Revision
            || request.ExpectedBaseRevision != record.BaseRevision
            || currentRevision != record.BaseRevision)
            throw new WorkflowSafeDraftConflictException();
        return record;
    }

    private WorkflowSafeDraftRecord? Load(string ownerKey, string serverId, Guid workflowId)
    {
        ValidateScope(ownerKey, serverId, workflowId);
        string? value = persistence.Read(Key(ownerKey, serverId, workflowId));
        if (value is null) return null;
        // 50331648 is 48 × 1024 × 1024 characters. Larger stored values are rejected before
        // parsing.
        if (value.Length > 50331648) throw new InvalidDataException("The protected draft cannot be read.");
        WorkflowSafeDraftRecord? record;
        try
        {
            // TypeNameHandling.None stops $type metadata from choosing the created type, and
            // MaxDepth 128 limits nesting. Parse errors become the same read error as every other
            // check here.
            record = JsonConvert.DeserializeObject<WorkflowSafeDraftRecord>(value, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MaxDepth = 128 });
        }
        catch (JsonException)
        {
            throw new InvalidDataException("The protected draft cannot be read.");
        }
        // The stored record must repeat the scope it was requested under, use schema version 1,
        // have a revision of at least 1 and a non-empty 32-hex-digit DraftId.
        if (record is null || record.SchemaVersion != 1 || record.WorkflowId != workflowId
            || record.OwnerKey != ownerKey || record.ServerId != serverId || record.Revision < 1
            || !Guid.TryParseExact(record.DraftId, "N", out Guid draftId) || draftId == Guid.Empty)
            throw new InvalidDataException("The protected draft cannot be read.");
        ValidateRevision(record.BaseRevision);
        try
        {
            // TokenSecret must decode to exactly the 32 bytes that Open and Reset generate.
            // Invalid Base64 and a null secret are turned into the same read error.
            if (Convert.FromBase64String(record.TokenSecret).Length != 32) throw new InvalidDataException("The protected draft cannot be read.");
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The protected draft cannot be read.");
        }
        catch (ArgumentNullException)
        {
            throw new InvalidDataException("The protected draft cannot be read.");
        }
        // The reconstructed text is discarded. The call runs only so that any exception
        // Reconstruct raises on the stored original stops the load.
        WorkflowSafeDraftProjector.Reconstruct(record, record.OriginalJson);
        return record;
    }

    /// <summary>
    /// Writes the whole record under the same hashed key that Load reads. Callers hold Gate.
    /// </summary>
    private void Save(WorkflowSafeDraftRecord record) => persistence.Write(Key(record.OwnerKey, record.ServerId, record.WorkflowId), JsonConvert.SerializeObject(record, Formatting.None));

    private static WorkflowSafeDraftResponse Project(WorkflowSafeDraftRecord record, string currentRevision)
    {
        WorkflowSafeDraftResponse response = WorkflowSafeDraftProjector.Project(record);
        // IsStale is worked out on each call from the live revision it is given. It is
        // informational only, because RequireVersion is what refuses stale writes.
        response.IsStale = record.BaseRevision != currentRevision;
        return response;
    }

    /// <summary>
    /// The constant prefix is hashed together with server, owner and workflow in that order, so the
    /// same three values under another prefix give a different key.
    /// </summary>
    private static string Key(string ownerKey, string serverId, Guid workflowId) => HashScope("protected-workflow-draft-v1", serverId, ownerKey, workflowId.ToString("D"));

    private static void ValidateScope(string ownerKey, string serverId, Guid workflowId)
    {
        if (string.IsNullOrWhiteSpace(ownerKey) || ownerKey.Length > 256
            || string.IsNullOrWhiteSpace(serverId) || serverId.Length > 128 || workflowId == Guid.Empty)
            throw new InvalidDataException("The protected draft scope is invalid.");
    }

    private static void ValidateRevision(string? revision)
    {
        // A revision is "sha256:" followed by 64 lowercase hex digits, 7 + 64 = 71 characters.
        // Uppercase hex fails the loop below.
        if (revision == null || revision.Length != 71 || !revision.StartsWith("sha256:", StringComparison.Ordinal))
            throw new InvalidDataException("The protected workflow revision is invalid.");
        string hash = revision.Substring(7);
        foreach (char c in hash)
        {
            if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) throw new InvalidDataException("The protected workflow revision is invalid.");
        }
    }
}
