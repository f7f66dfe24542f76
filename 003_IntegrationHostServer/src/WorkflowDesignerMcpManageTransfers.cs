/*
 * Keeps two session-scoped in-memory registries, one of reviewed transfer previews and one of undo
 * records, with both guarded by a single lock. Select normalizes and sorts the requested items.
 * PrepareAsync asks the backend to prepare each item and stores a ten-minute review when every
 * item can transfer. TransferAsync claims that review once, validates every item, then applies the
 * items in order and keeps the applied items that can be reversed as a thirty-minute undo record.
 * UndoAsync consumes that record and, if it stops partway, stores the unrestored remainder under a
 * fresh reference.
 */
using IntegrationHost.Types;

// Private, session-scoped grouped transfers between servers.
namespace IntegrationHost.Server;

internal sealed class WorkflowDesignerMcpManageTransfers
{
    /// <summary>
    /// Guards both dictionaries; every read or write of reviews and undos happens inside this lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, Review> reviews = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Undo> undos = new(StringComparer.Ordinal);

    internal static Selection Select(string source, string destination,
        WorkflowDesignerMcpServerItem[]? items)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(destination)
            || source == destination || source.Length > 128 || destination.Length > 128)
            throw new ArgumentException("Choose distinct source and destination servers from servers.list.");
        if (items is null || items.Length is < 1 or > 20)
            throw new ArgumentException("Select 1 to 20 items, using kind workflow, lookup, data or global.");
        // Workflow IDs are reformatted to the hyphenated lowercase GUID form, so braced or
        // uppercase input matches the same workflow; other kinds keep their ID exactly as given.
        var normalized = items.Select(item =>
        {
            if (item?.Kind is not ("workflow" or "lookup" or "data" or "global")
                || string.IsNullOrWhiteSpace(item.Id) || item.Id.Length > 240
                || item.Id.Any(char.IsControl))
                throw new ArgumentException("Each item needs a supported kind and its exact ID.");
            var id = item.Id;
            if (item.Kind == "workflow")
            {
                if (!Guid.TryParse(id, out var guid) || guid == Guid.Empty)
                    throw new ArgumentException("Use a workflow ID from servers.compare.");
                id = guid.ToString("D");
            }
            return new WorkflowDesignerMcpServerItem { Kind = item.Kind, Id = id };
        }).OrderBy(item => item.Kind, StringComparer.Ordinal)
          .ThenBy(item => item.Id, StringComparer.Ordinal).ToArray();
        // Duplicates are detected ignoring case and slash direction, so a lookup with ID A\b and
        // one with ID a/B are rejected as the same item.
        if (normalized.GroupBy(item => item.Kind + ":" + item.Id.Replace('\\', '/'),
            StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            throw new ArgumentException("Each transfer item must be distinct.");
        return new Selection(source, destination, normalized);
    }

    internal async Task<Preview> PrepareAsync(Guid session, Selection selection,
        IWorkflowDesignerMcpTransferBackend backend, Action authorize)
    {
        var prepared = new List<PreparedItem>();
        foreach (var item in selection.Items)
        {
            // Authorization is re-checked before each backend call, so a permission change during
            // a long preparation stops it between items.
            authorize();
            prepared.Add(await backend.PrepareAsync(item).ConfigureAwait(false));
        }
        authorize();
        var review = new WorkflowDesignerMcpServerTransferPreview
        {
            SourceServerId = selection.Source,
            DestinationServerId = selection.Destination,
            Items = [.. prepared.Select(item => item.View)]
        };
        // When any item cannot transfer, the preview is still returned for inspection, but no
        // review is stored and no reference is issued, so TransferAsync cannot claim it.
        if (prepared.Any(item => !item.View.CanTransfer)) return new Preview(string.Empty, review);
        lock (gate)
        {
            // Expired entries are pruned before the limits are counted, so stale previews never
            // block new ones.
            Prune();
            // Caps pending reviews at 512 overall and 32 per session.
            if (reviews.Count >= 512 || reviews.Values.Count(item => item.Session == session) >= 32)
                throw new WorkflowDesignerMcpManageException(
                    "Too many pending previews. Use a current preview or try again later.");
            var reference = Guid.NewGuid().ToString("N");
            reviews.Add(reference, new Review(session, selection, [.. prepared],
                DateTimeOffset.UtcNow.AddMinutes(10)));
            return new Preview(reference, review);
        }
    }

    internal async Task<TransferResult> TransferAsync(Guid session, string? reference,
        Selection selection, IWorkflowDesignerMcpTransferBackend backend, Action authorize)
    {
        Review review;
        lock (gate)
        {
            Prune();
            // The claim requires the same session and an identical source, destination and sorted
            // item list, so a preview cannot be reused for a different selection.
            if (string.IsNullOrEmpty(reference) || !reviews.TryGetValue(reference, out var value)
                || value.Session != session || !value.Selection.Matches(selection))
                throw new WorkflowDesignerMcpManageException(
                    "Preview exactly these items and both servers in this session before transferring.");
            review = value;
            reviews.Remove(reference); // single-use in every outcome after authorized claim.
        }
        // Preflight before any write; all-or-nothing ordinary validation failure.
        foreach (var item in review.Items)
        {
            authorize();
            await backend.ValidateAsync(item).ConfigureAwait(false);
        }
        var applied = new List<AppliedItem>();
        var succeeded = true;
        foreach (var item in review.Items)
        {
            try
            {
                authorize();
                applied.Add(await backend.ApplyAsync(item, authorize).ConfigureAwait(false));
            }
            catch (Exception) when (applied.Count > 0)
            {
                // No cross-item transaction exists. Keep the undos of completed
                // items and never claim whole success.
                succeeded = false;
                break;
            }
        }
        var undoReference = string.Empty;
        // Only items whose backend returned a native undo are kept, and they are stored in reverse
        // order, so items applied as A, B, C are undone as C, B, A.
        var reversible = applied.Where(item => item.NativeUndo is not null).Reverse().ToArray();
        if (reversible.Length > 0)
        {
            lock (gate)
            {
                Prune();
                // After pruning, a full registry of 1024 loses the entry with the earliest expiry
                // to make room.
                if (undos.Count >= 1024)
                {
                    // Evict only the undo that expires first; never revoke the
                    // grouped transfer outcome that just committed.
                    undos.Remove(undos.MinBy(item => item.Value.Expires).Key);
                }
                undoReference = Guid.NewGuid().ToString("N");
                undos.Add(undoReference, new Undo(session, selection.Source,
                    selection.Destination, reversible, DateTimeOffset.UtcNow.AddMinutes(30)));
            }
        }
        // Changed is true when any applied item reports an outcome other than Unchanged, even when
        // the transfer did not fully succeed.
        return new TransferResult(succeeded,
            succeeded ? "Transfer completed." : "The transfer stopped after some items completed. Inspect the destination and preview again before retrying.",
            undoReference,
            [.. applied.Select(item => (object)new { item.Item.Kind, item.Item.Id, item.Outcome,
                Undo = item.NativeUndo is not null })],
            applied.Any(item => item.Outcome != "Unchanged"));
    }

    /// <summary>
    /// Returns what an undo reference would restore without consuming it, so a caller can inspect
    /// or authorize before calling UndoAsync.
    /// </summary>
    internal (string Source, string Destination, WorkflowDesignerMcpServerItem[] Items)
        GetUndo(Guid session, string? reference)
    {
        lock (gate)
        {
            var value = RequireUndo(session, reference);
            return (value.Source, value.Destination, value.Items.Select(item => item.Item).ToArray());
        }
    }

    internal async Task<TransferResult> UndoAsync(Guid session, string? reference,
        IWorkflowDesignerMcpTransferBackend backend, Action authorize)
    {
        Undo undo;
        lock (gate)
        {
            // The record is removed before any backend call, so the same reference cannot start
            // two undo runs.
            undo = RequireUndo(session, reference);
            undos.Remove(reference!);
        }
        var restored = new List<AppliedItem>();
        for (var index = 0; index < undo.Items.Length; index++)
        {
            var item = undo.Items[index];
            try
            {
                authorize();
                await backend.UndoAsync(item, authorize).ConfigureAwait(false);
                // Restored items are tracked so that a later failure reports exactly which items
                // were undone.
                restored.Add(item);
            }
            catch (Exception)
            {
                // Persist enough state for the new undo operation to finish
                // without repeating an already-restored native item.
                var remaining = undo.Items[index..];
                var nextReference = Guid.NewGuid().ToString("N");
                lock (gate)
                {
                    Prune();
                    // The with copy keeps the original session, servers and expiry, so retrying
                    // does not extend the thirty-minute window.
                    undos.Add(nextReference, undo with { Items = remaining });
                }
                var restoredText = restored.Count == 0
                    ? "No items were restored"
                    : "Restored " + string.Join(", ", restored.Select(done =>
                    done.Item.Kind + " " + done.Item.Id));
                var stoppedText = item.Item.Kind + " " + item.Item.Id;
                return new TransferResult(false,
                    $"{restoredText}. Undo stopped at {stoppedText}. Inspect the destination; the remaining {remaining.Length} item(s) can still be undone with the new undoRef.",
                    nextReference,
                    restored.Select(done => (object)new { done.Item.Kind, done.Item.Id, Outcome = "Undone" })
                        .Concat(remaining.Select(left => (object)new { left.Item.Kind, left.Item.Id, Outcome = "NotUndone" })).ToArray(),
                    restored.Count > 0);
            }
        }
        return new TransferResult(true, "Undo completed.", string.Empty,
            restored.Select(done => (object)new { done.Item.Kind, done.Item.Id, Outcome = "Undone" }).ToArray(),
            restored.Count > 0);
    }

    /// <summary>
    /// Callers hold the lock while calling this; it prunes first so an expired reference is
    /// reported as unknown.
    /// </summary>
    private Undo RequireUndo(Guid session, string? reference)
    {
        Prune();
        if (string.IsNullOrEmpty(reference) || !undos.TryGetValue(reference, out var value)
            || value.Session != session)
            throw new WorkflowDesignerMcpManageException("Use an undoRef returned by a transfer in this session.");
        return value;
    }

    private void Prune()
    {
        var now = DateTimeOffset.UtcNow;
        // An entry expires once its expiry time is at or before now, and keys are copied to an
        // array before removal so the dictionary is not changed while it is enumerated.
        foreach (var key in reviews.Where(item => item.Value.Expires <= now)
            .Select(item => item.Key).ToArray()) reviews.Remove(key);
        foreach (var key in undos.Where(item => item.Value.Expires <= now)
            .Select(item => item.Key).ToArray()) undos.Remove(key);
    }

    internal sealed record Selection(string Source, string Destination,
        IReadOnlyList<WorkflowDesignerMcpServerItem> Items)
    {
        /// <summary>
        /// Comparison is ordinal and order-sensitive, which relies on both selections having been
        /// sorted by Select.
        /// </summary>
        internal bool Matches(Selection other)
        {
            return Source == other.Source && Destination == other.Destination
                && Items.Select(item => (item.Kind, item.Id))
                    .SequenceEqual(other.Items.Select(item => (item.Kind, item.Id)));
        }
    }
    internal sealed record PreparedItem(
        WorkflowDesignerMcpServerTransferItemPreview View, object NativeReview);
    internal sealed record AppliedItem(WorkflowDesignerMcpServerItem Item, string Outcome,
        object? NativeUndo);
    internal sealed record Preview(string PreviewRef, WorkflowDesignerMcpServerTransferPreview Review);
    internal sealed record TransferResult(bool Succeeded, string Message, string UndoRef,
        object[] Items, bool Changed);
    /// <summary>
    /// Holds the backend's prepared items so TransferAsync validates and applies exactly what was
    /// previewed.
    /// </summary>
    private sealed record Review(Guid Session, Selection Selection, PreparedItem[] Items,
        DateTimeOffset Expires);
    /// <summary>
    /// Holds only reversible applied items, already in the order they must be undone.
    /// </summary>
    private sealed record Undo(Guid Session, string Source, string Destination,
        AppliedItem[] Items, DateTimeOffset Expires);
}
