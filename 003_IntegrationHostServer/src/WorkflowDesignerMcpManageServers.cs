/*
 * Copies workflows, lookup and data tables and global settings from a source attached server to a
 * destination, and compares or undoes those copies. The constructor freezes each server into a
 * snapshot, and a null snapshot means the local server. For a null snapshot ReadAsync calls the
 * matching local controller directly; otherwise it relays the HTTP request. PrepareAsync builds a
 * kind-specific review object, and ValidateAsync and ApplyAsync pick their path by that object's
 * type. ApplyAsync returns an undo object that UndoAsync dispatches on the same way. A stale
 * snapshot, a 409 or any mismatch between preview and current content all raise the same "changed"
 * error, so the caller must preview again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server
{
    /// <summary>
    /// One instance serves one source and destination pair. Its snapshots are taken once, so every
    /// later check compares against the state at construction.
    /// </summary>
    sealed class WorkflowDesignerMcpManageServers : IWorkflowDesignerMcpTransferBackend
    {
        readonly ControllerContext context;
        readonly AdminRequestIdentity identity;
        readonly ServerOverviewController overview;
        /// <summary>
        /// May be null. Then sourceTarget is also null, and source reads go to the local
        /// controllers.
        /// </summary>
        readonly AttachedServerInfo source;
        readonly AttachedServerInfo destination;
        /// <summary>
        /// Null when the source is null or is the local "self" server. ReadAsync treats null as
        /// local.
        /// </summary>
        readonly AttachmentSnapshot sourceTarget;
        readonly AttachmentSnapshot destinationTarget;
        /// <summary>
        /// Freezing happens here, so a trust generation that no longer matches fails before any
        /// read is made.
        /// </summary>
        internal WorkflowDesignerMcpManageServers(ControllerContext context, AdminRequestIdentity identity, AttachedServerInfo source, AttachedServerInfo destination)
        {
            this.context = context;
            this.identity = identity;
            this.source = source;
            this.destination = destination;
            sourceTarget = source == null ? null : Freeze(source);
            destinationTarget = Freeze(destination);
            overview = new ServerOverviewController { ControllerContext = context };
        }
        /// <summary>
        /// Administrators get every attached server. Other identities get only the servers
        /// delegated to them.
        /// </summary>
        internal static List<AttachedServerInfo> List(ControllerContext context, AdminRequestIdentity identity)
        {
            var attached = new AttachedServerController { ControllerContext = context };
            return identity.IsAdministrator ? attached.GetAll() : attached.GetDelegated();
        }
        /// <summary>
        /// A missing id throws UnauthorizedAccessException, so an unknown server and a forbidden
        /// server look the same to the caller. SingleOrDefault also throws if two servers share the
        /// id.
        /// </summary>
        internal static AttachedServerInfo Find(IEnumerable<AttachedServerInfo> servers, string id) =>
            servers.SingleOrDefault(server => server.Id == id) ?? throw new UnauthorizedAccessException("That server is unavailable to the signed-in user.");
        /// <summary>
        /// "self" maps to a null snapshot. Any other server's current snapshot must carry the trust
        /// generation already recorded in its info, or the call is treated as changed.
        /// </summary>
        static AttachmentSnapshot Freeze(AttachedServerInfo server)
        {
            if (server.Id == "self")
            {
                return null;
            }
            var target = AdminSecurityService.GetAttachmentSnapshot(server.Id);
            if (target.TrustGeneration != server.TrustGeneration)
            {
                throw Changed();
            }
            return target;
        }
        /// <summary>
        /// Builds one dictionary entry per kind, each capped at 250 entries. A repeated kind
        /// overwrites its earlier entry. An unsupported kind throws only after the earlier kinds
        /// have already been read.
        /// </summary>
        async Task<object> InventoryAsync(AttachmentSnapshot target, IEnumerable<string> kinds)
        {
            var inventory = new Dictionary<string, object>();
            foreach (var kind in kinds)
            {
                switch (kind)
                {
                    case "workflow":
                        var workflows = await WorkflowsAsync(target).ConfigureAwait(false);
                        inventory[kind] = workflows.Take(250).Select(item => new { item.Id, item.Name, item.IsRunning }).ToArray();
                        break;
                    case "lookup":
                    case "data":
                        // TableKind maps "lookup" to "LookupTable" and "data" to "DataTable". The
                        // same string feeds both the local call and the relayed query.
                        var names = await ReadAsync(target, "GET", "ServerOverview/TableNames", () => Value(overview.GetTableNames(TableKind(kind))), query: "?kind=" + TableKind(kind)).ConfigureAwait(false);
                        inventory[kind] = names.Names.Take(250).Select(name => new { Id = name, Name = name }).ToArray();
                        break;
                    case "global":
                        var globals = await GlobalsAsync(target).ConfigureAwait(false);
                        inventory[kind] = globals.Take(250).Select(item => new { item.Name, item.HasStoredValue, item.Protected, item.IsReadOnly, item.Storage, item.Purpose }).ToArray();
                        break;
                    default:
                        throw new ArgumentException("Unsupported server item kind.");
                }
            }
            return inventory;
        }
        /// <summary>
        /// With no items it returns both servers' inventories and the cap of 250. Otherwise it
        /// returns one comparison row per item, in input order.
        /// </summary>
        internal async Task<object> CompareAsync(IReadOnlyList<WorkflowDesignerMcpServerItem> items, string[] kinds)
        {
            if (items.Count == 0)
            {
                return new { source = await InventoryAsync(sourceTarget, kinds).ConfigureAwait(false), destination = await InventoryAsync(destinationTarget, kinds).ConfigureAwait(false), limit = 250 };
            }
            var results = new List<object>();
            foreach (var item in items)
            {
                if (item.Kind == "workflow")
                {
                    // Guid.Parse throws FormatException for a malformed workflow id.
                    var id = Guid.Parse(item.Id);
                    // Both full workflow lists are fetched again for every workflow item, so N
                    // workflow items cost 2N reads.
                    var sourceWorkflows = await WorkflowsAsync(sourceTarget).ConfigureAwait(false);
                    var destinationWorkflows = await WorkflowsAsync(destinationTarget).ConfigureAwait(false);
                    var sourceWorkflow = sourceWorkflows.FirstOrDefault(workflow => workflow.Id == id);
                    var destinationWorkflow = destinationWorkflows.FirstOrDefault(workflow => workflow.Id == id);
                    // Reads "Id" from the revision only when the revision is a JObject; otherwise
                    // the value stays null.
                    var sourceDryGitSha = (sourceWorkflow?.WorkflowRevision as JObject)?["Id"]?.ToString();
                    var destinationDryGitSha = (destinationWorkflow?.WorkflowRevision as JObject)?["Id"]?.ToString();
                    // SameDryGitSha is null unless both sides yield a revision id. The name falls
                    // back from source to destination to the raw id.
                    results.Add(new { item.Kind, item.Id, Name = sourceWorkflow?.Name ?? destinationWorkflow?.Name ?? item.Id, SourceExists = sourceWorkflow != null, DestinationExists = destinationWorkflow != null, SourceRunning = sourceWorkflow?.IsRunning, DestinationRunning = destinationWorkflow?.IsRunning, SameDryGitSha = sourceDryGitSha != null && destinationDryGitSha != null ? sourceDryGitSha == destinationDryGitSha : (bool?)null });
                }
                else if (item.Kind == "global")
                {
                    // The overview controller compares global values itself from both server ids,
                    // without going through ReadAsync.
                    var comparison = await overview.CompareGlobalValuesAsync(GlobalRequest(item.Id)).ConfigureAwait(false);
                    results.Add(new { item.Kind, item.Id, SourceExists = comparison.SourceExists, DestinationExists = comparison.DestinationExists, SourceHasValue = comparison.SourceHasValue, DestinationHasValue = comparison.DestinationHasValue, SameValue = comparison.SameValue });
                }
                else
                {
                    // Any kind other than "workflow" or "global" is treated as a table. TableKind
                    // turns every kind except "lookup" into "DataTable", so "foo" is read as a
                    // data table.
                    var state = await TablesAsync(TableKind(item.Kind), item.Id).ConfigureAwait(false);
                    // SameContent is false whenever either side lacks the table, even if the other
                    // side also lacks it.
                    results.Add(new { item.Kind, item.Id, SourceExists = state.Source.Exists, DestinationExists = state.Destination.Exists, SameContent = state.Source.Exists && state.Destination.Exists && state.Source.Hash == state.Destination.Hash });
                }
            }
            return results;
        }
        /// <summary>
        /// Rechecks both snapshots first. It returns the preview together with a review object
        /// whose type decides the path taken later in ValidateAsync and ApplyAsync.
        /// </summary>
        public async Task<WorkflowDesignerMcpManageTransfers.PreparedItem> PrepareAsync(WorkflowDesignerMcpServerItem item)
        {
            RequireLegsCurrent();
            var view = new WorkflowDesignerMcpServerTransferItemPreview { Kind = item.Kind, Id = item.Id, Name = item.Id, CanTransfer = true };
            if (item.Kind == "workflow")
            {
                // Only this request object, with the plan values written back below, becomes the
                // review. Apply and Validate therefore send exactly what was prepared.
                var request = new ServerOverviewWorkflowTransferRequest { SourceServerId = source.Id, DestinationServerId = destination.Id, WorkflowId = Guid.Parse(item.Id), Comment = "Copied by MCP through Server Overview" };
                var prepared = Value(await overview.PrepareWorkflowTransfer(request).ConfigureAwait(false));
                request.PlanToken = prepared.PlanToken;
                request.DestinationExpected = prepared.DestinationExists;
                var sourceWorkflows = await WorkflowsAsync(sourceTarget).ConfigureAwait(false);
                view.Name = sourceWorkflows.FirstOrDefault(workflow => workflow.Id == request.WorkflowId)?.Name ?? item.Id;
                view.DestinationRunning = prepared.DestinationRunning;
                // Example: a destination copy that exists and is running gives "Replace and
                // restart running workflow". One that exists but is stopped gives "Replace stopped
                // workflow", and a missing one gives "Create stopped workflow".
                view.Status = prepared.DestinationExists ? prepared.DestinationRunning ? "Replace and restart running workflow" : "Replace stopped workflow" : "Create stopped workflow";
                return new WorkflowDesignerMcpManageTransfers.PreparedItem(view, request);
            }
            if (item.Kind == "global")
            {
                var request = GlobalRequest(item.Id);
                var prepared = Value(await overview.PrepareGlobalValueTransfer(request).ConfigureAwait(false));
                request.PlanToken = prepared.PlanToken;
                view.Status = prepared.DestinationHasValue ? "Replace stored value" : "Copy stored value";
                return new WorkflowDesignerMcpManageTransfers.PreparedItem(view, request);
            }
            var kind = TableKind(item.Kind);
            var tableState = await TablesAsync(kind, item.Id).ConfigureAwait(false);
            // Only a missing source table blocks the transfer. "Already matches" still leaves
            // CanTransfer true.
            view.CanTransfer = tableState.Source.Exists;
            view.Status = !tableState.Source.Exists ? "Missing on source" : !tableState.Destination.Exists ? "Create table" : tableState.Source.Hash == tableState.Destination.Hash ? "Already matches" : "Replace table";
            // Stores the fingerprints and generations seen now. A local leg records generation 0.
            return new WorkflowDesignerMcpManageTransfers.PreparedItem(view, new TableReview(kind, item.Id, tableState, sourceTarget?.TrustGeneration ?? 0, destinationTarget?.TrustGeneration ?? 0));
        }
        /// <summary>
        /// Rechecks snapshots, then confirms that the prepared review still matches what the
        /// servers report now.
        /// </summary>
        public async Task ValidateAsync(WorkflowDesignerMcpManageTransfers.PreparedItem item)
        {
            RequireLegsCurrent();
            switch (item.NativeReview)
            {
                case ServerOverviewWorkflowTransferRequest workflow:
                    Value(await overview.ValidateReviewedWorkflowAsync(workflow).ConfigureAwait(false));
                    break;
                case ServerOverviewGlobalValueTransferRequest global:
                    try
                    {
                        await overview.ValidateGlobalValueTransferAsync(global).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException)
                    {
                        throw Changed();
                    }
                    break;
                case TableReview table:
                    // Generations are compared with this instance's snapshots. A review prepared
                    // under different snapshots is refused.
                    if ((sourceTarget?.TrustGeneration ?? 0) != table.SourceGeneration || (destinationTarget?.TrustGeneration ?? 0) != table.DestinationGeneration)
                    {
                        throw Changed();
                    }
                    var state = await TablesAsync(table.Kind, table.Name).ConfigureAwait(false);
                    // Exists, hash, origin and modified time must all match on both sides, so even
                    // a touch without a content change is refused.
                    if (!SameTable(state.Source, table.State.Source) || !SameTable(state.Destination, table.State.Destination))
                    {
                        throw Changed();
                    }
                    break;
                default:
                    throw new WorkflowDesignerMcpManageException("Preview this transfer again.");
            }
        }
        /// <summary>
        /// The caller's authorize action runs right before each write. Workflows and globals hand
        /// the overview controller a callback that runs it and then rechecks both snapshots.
        /// </summary>
        public async Task<WorkflowDesignerMcpManageTransfers.AppliedItem> ApplyAsync(WorkflowDesignerMcpManageTransfers.PreparedItem item, Action authorize)
        {
            var key = new WorkflowDesignerMcpServerItem { Kind = item.View.Kind, Id = item.View.Id };
            switch (item.NativeReview)
            {
                case ServerOverviewWorkflowTransferRequest workflow:
                    var transferred = Value(await overview.TransferReviewedWorkflowAsync(workflow, () => { authorize(); RequireLegsCurrent(); }).ConfigureAwait(false));
                    return new WorkflowDesignerMcpManageTransfers.AppliedItem(key, transferred.Created ? "Created" : "Replaced", string.IsNullOrEmpty(transferred.UndoHandle) ? null : new ServerOverviewWorkflowUndoRequest { UndoHandle = transferred.UndoHandle });
                case ServerOverviewGlobalValueTransferRequest global:
                    var result = Value(await overview.TransferReviewedGlobalValueAsync(global, () => { authorize(); RequireLegsCurrent(); }).ConfigureAwait(false));
                    return new WorkflowDesignerMcpManageTransfers.AppliedItem(key, "Copied", string.IsNullOrEmpty(result.UndoHandle) ? null : new ServerOverviewGlobalValueUndoRequest { UndoHandle = result.UndoHandle });
                case TableReview table:
                    // Only the name is escaped, because the kind is one of two fixed strings. The
                    // source content is read again so its hash can be compared with the preview.
                    var content = await ReadAsync(sourceTarget, "GET", "ServerOverview/TableContent", () => Value(overview.GetTableContent(table.Kind, table.Name)), query: "?kind=" + table.Kind + "&name=" + Uri.EscapeDataString(table.Name)).ConfigureAwait(false);
                    if (content.Hash != table.State.Source.Hash)
                    {
                        throw Changed();
                    }
                    // The request carries the destination state seen at preview and
                    // RequireExactDestination, so the destination can refuse a table that changed
                    // in between.
                    var request = new ServerOverviewTableTransferRequest { Kind = table.Kind, Name = table.Name, SourceServerName = source.Name, Files = content.Files, ExpectedSourceHash = table.State.Source.Hash, ExpectedDestinationExists = table.State.Destination.Exists, ExpectedDestinationHash = table.State.Destination.Hash, ExpectedDestinationOrigin = table.State.Destination.Origin, ExpectedDestinationModifiedUtc = table.State.Destination.ModifiedUtc, RequireExactDestination = true };
                    // Authorization and the snapshot check run after all reads and immediately
                    // before the write.
                    authorize();
                    RequireLegsCurrent();
                    var transferResult = await ReadAsync(destinationTarget, "POST", "ServerOverview/TableTransfer", () => Value(overview.TransferTable(request)), request).ConfigureAwait(false);
                    // An undo object is built only when the destination returns a token. It keeps
                    // the new hash, so a later undo can detect edits made after the copy.
                    return new WorkflowDesignerMcpManageTransfers.AppliedItem(key, transferResult.Outcome, string.IsNullOrEmpty(transferResult.UndoToken) ? null : new TableUndo(table.Kind, table.Name, transferResult.NewHash, transferResult.UndoToken, destinationTarget?.TrustGeneration ?? 0));
                default:
                    throw new WorkflowDesignerMcpManageException("Preview this transfer again.");
            }
        }
        /// <summary>
        /// Authorizes and checks the destination snapshot before dispatching. Workflow and global
        /// undos repeat both steps inside the controller callback.
        /// </summary>
        public async Task UndoAsync(WorkflowDesignerMcpManageTransfers.AppliedItem item, Action authorize)
        {
            authorize();
            AdminSecurityService.RequireAttachmentStillCurrent(destinationTarget);
            switch (item.NativeUndo)
            {
                case ServerOverviewWorkflowUndoRequest workflow:
                    Value(await overview.UndoReviewedWorkflowAsync(workflow, () => { authorize(); AdminSecurityService.RequireAttachmentStillCurrent(destinationTarget); }).ConfigureAwait(false));
                    break;
                case ServerOverviewGlobalValueUndoRequest global:
                    Value(await overview.UndoGlobalValueTransfer(global, () => { authorize(); AdminSecurityService.RequireAttachmentStillCurrent(destinationTarget); }).ConfigureAwait(false));
                    break;
                case TableUndo table:
                    // Refused when this instance's destination generation differs from the one
                    // recorded at apply time.
                    if ((destinationTarget?.TrustGeneration ?? 0) != table.DestinationGeneration)
                    {
                        throw Changed();
                    }
                    // The destination must still hold the hash written by the transfer and
                    // recognize the same undo token.
                    var request = new ServerOverviewTableUndoRequest { Kind = table.Kind, Name = table.Name, ExpectedCurrentHash = table.Hash, ExpectedUndoToken = table.UndoToken };
                    await ReadAsync(destinationTarget, "POST", "ServerOverview/TableUndo", () => Value(overview.UndoTable(request)), request).ConfigureAwait(false);
                    break;
                default:
                    throw new WorkflowDesignerMcpManageException("There is no previous copy to restore.");
            }
        }
        ServerOverviewGlobalValueTransferRequest GlobalRequest(string name) => new ServerOverviewGlobalValueTransferRequest { SourceServerId = source.Id, DestinationServerId = destination.Id, Name = name };
        /// <summary>
        /// The local path lists workflows through a WorkflowController built with a null argument
        /// and the current context.
        /// </summary>
        Task<List<Workflow>> WorkflowsAsync(AttachmentSnapshot target)
        {
            var workflows = new WorkflowController(null) { ControllerContext = context };
            return ReadAsync(target, "GET", "Workflow", () => workflows.GetAll().ToList());
        }
        async Task<Globals[]> GlobalsAsync(AttachmentSnapshot target)
        {
            // This management administrator check runs on every globals read, local or relayed. It
            // uses the request's cookies, authentication state, CSRF header and method.
            AdminSecurityService.RequireManagementAdministratorRequestNoTouch(context.HttpContext.Request.Headers.Cookie.ToString(), context.HttpContext.User?.Identity?.IsAuthenticated == true, context.HttpContext.Request.Headers["X-IntegrationHost-CSRF"].ToString(), context.HttpContext.Request.Method);
            var globalsController = new GlobalVariableSettingController { ControllerContext = context };
            var globals = await ReadAsync(target, "GET", "GlobalVariableSetting/Metadata", globalsController.GetAllMetadata).ConfigureAwait(false);
            // Drops "ServerRole" regardless of case. Protected is true when a value is encrypted
            // or its purpose is anything other than Text.
            return globals.Where(item => !string.Equals(item.Name, "ServerRole", StringComparison.OrdinalIgnoreCase)).Select(item => new Globals(item.Name, item.HasStoredValue, item.EncryptValue || item.Purpose != GlobalVariablePurpose.Text, item.IsReadOnly, item.StorageLocation.ToString(), item.Purpose.ToString())).ToArray();
        }
        /// <summary>
        /// Sends the same single-name fingerprint request, with RequireFresh, to both servers. A
        /// missing or errored result on either side aborts the comparison.
        /// </summary>
        async Task<TableState> TablesAsync(string kind, string name)
        {
            var request = new ServerOverviewTableFingerprintRequest { Kind = kind, Names = new List<string> { name }, RequireFresh = true };
            var from = (await ReadAsync(sourceTarget, "POST", "ServerOverview/TableFingerprints", () => Value(overview.GetTableFingerprints(request)), request).ConfigureAwait(false)).SingleOrDefault();
            var to = (await ReadAsync(destinationTarget, "POST", "ServerOverview/TableFingerprints", () => Value(overview.GetTableFingerprints(request)), request).ConfigureAwait(false)).SingleOrDefault();
            if (from == null || to == null || !string.IsNullOrEmpty(from.Error) || !string.IsNullOrEmpty(to.Error))
            {
                throw new WorkflowDesignerMcpManageException("A selected table could not be compared.");
            }
            return new TableState(from, to);
        }
        /// <summary>
        /// A null target runs the local delegate and skips the allow-list, snapshot and status
        /// checks. A relayed call must pass the relay allow-list and a current snapshot before
        /// anything is sent.
        /// </summary>
        async Task<T> ReadAsync<T>(AttachmentSnapshot target, string method, string path, Func<T> local, object body = null, string query = null)
        {
            if (target == null)
            {
                return local();
            }
            if (!AdminRelayRules.IsAllowedRequest(method, path))
            {
                throw new UnauthorizedAccessException();
            }
            AdminSecurityService.RequireAttachmentStillCurrent(target);
            // A body, when present, is sent as UTF-8 JSON. Without one, both the bytes and the
            // content type are empty.
            var bytes = body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            var content = body == null ? string.Empty : "application/json";
            // Administrators relay directly. Other identities go through the gateway, which also
            // receives the CSRF header, the snapshot's generation as an invariant string and the
            // request's abort token.
            var response = identity.IsAdministrator
                ? await AdminSecurityService.RelayToAttachedServerAsync(target, new AdminRelayRequest { Method = method, Path = path, QueryString = query ?? string.Empty, BodyBytes = bytes, ContentType = content, Accept = "application/json" }, null).ConfigureAwait(false)
                : await AdminSecurityService.ExecuteGatewayAsync(identity, target.Id, method, path, query ?? string.Empty, bytes, content, "application/json", context.HttpContext.Request.Headers["X-IntegrationHost-CSRF"].ToString(), target.TrustGeneration.ToString(CultureInfo.InvariantCulture), context.HttpContext.RequestAborted).ConfigureAwait(false);
            // Example: 403 becomes UnauthorizedAccessException, 409 becomes the "changed" error,
            // and 404 or 500 become the generic failure. Only 2xx responses are deserialized.
            if (response.StatusCode is 401 or 403)
            {
                throw new UnauthorizedAccessException();
            }
            if (response.StatusCode == 409)
            {
                throw Changed();
            }
            if (response.StatusCode is < 200 or >= 300)
            {
                throw new WorkflowDesignerMcpManageException("A selected server could not complete the operation. Inspect Server Overview and preview again.");
            }
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(response.ContentBytes ?? Array.Empty<byte>()));
        }
        /// <summary>
        /// Checks both snapshots, source first.
        /// </summary>
        void RequireLegsCurrent()
        {
            AdminSecurityService.RequireAttachmentStillCurrent(sourceTarget);
            AdminSecurityService.RequireAttachmentStillCurrent(destinationTarget);
        }
        /// <summary>
        /// Compares the same four fingerprint fields that ValidateAsync needs to have stayed
        /// unchanged.
        /// </summary>
        static bool SameTable(ServerOverviewTableFingerprint left, ServerOverviewTableFingerprint right) =>
            left.Exists == right.Exists && left.Hash == right.Hash && left.Origin == right.Origin && left.ModifiedUtc == right.ModifiedUtc;
        static string TableKind(string kind) => kind == "lookup" ? "LookupTable" : "DataTable";
        /// <summary>
        /// Review for a table copy. It stores the preview fingerprints and the trust generation of
        /// each leg.
        /// </summary>
        sealed record TableReview(string Kind, string Name, TableState State, long SourceGeneration, long DestinationGeneration);
        /// <summary>
        /// Every stale or conflicting state produces this same message, which tells the caller to
        /// preview again.
        /// </summary>
        static WorkflowDesignerMcpManageException Changed() => new("A selected server or item changed after the preview. Preview again.");
        /// <summary>
        /// Undo data for a table. Hash is the destination content written by the transfer.
        /// </summary>
        sealed record TableUndo(string Kind, string Name, string Hash, string UndoToken, long DestinationGeneration);
        sealed record TableState(ServerOverviewTableFingerprint Source, ServerOverviewTableFingerprint Destination);
        sealed record Globals(string Name, bool HasStoredValue, bool Protected, bool IsReadOnly, string Storage, string Purpose);
        /// <summary>
        /// Unwraps a controller result. A non-null value wins; otherwise a 401 or 403 result
        /// becomes UnauthorizedAccessException and a 409 becomes the "changed" error.
        /// </summary>
        static T Value<T>(ActionResult<T> result) where T : class
        {
            if (result.Value != null)
            {
                return result.Value;
            }
            if (result.Result is ObjectResult { StatusCode: 401 or 403 })
            {
                throw new UnauthorizedAccessException();
            }
            if ((result.Result as ObjectResult)?.StatusCode == 409)
            {
                throw Changed();
            }
            // Any other status, or a result without a status, becomes this generic failure.
            throw new WorkflowDesignerMcpManageException("A selected item could not be read or changed. Inspect Server Overview and preview again.");
        }
    }
}
