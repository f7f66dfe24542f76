/*
 * Server Overview: moves workflows, global values and lookup/data tables between a source and a
 * destination server, each either this server ("self") or an attached server reached through the
 * relay. Every copy is reviewed first: a plan token or the table fingerprints seen at preview must
 * still match when it is written, else the answer is 409 and the caller previews again. A copy keeps
 * what it replaced under an undo handle, so it can be put back while the copied content is unchanged.
 * The routes under ServerOverview/ are also what an attaching server calls on this one. Reading needs
 * DataTables.View on a table; copying needs a management administrator.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using DravaZo.Functions;
using DravaZo.GlobalVariables;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

public sealed class ServerOverviewTableNames { public List<string> Names { get; set; } = new(); public int Total { get; set; } public bool Truncated { get; set; } }
public sealed class ServerOverviewTableContent { public string Hash { get; set; } public Dictionary<string, string> Files { get; set; } = new(); }
public sealed class ServerOverviewTableFingerprint { public bool Exists { get; set; } public string Hash { get; set; } public string Origin { get; set; } public DateTime? ModifiedUtc { get; set; } public string Error { get; set; } }
public sealed class ServerOverviewTableFingerprintRequest { public string Kind { get; set; } public List<string> Names { get; set; } = new(); public bool RequireFresh { get; set; } }
public sealed class ServerOverviewTableTransferRequest
{
    public string Kind { get; set; }
    public string Name { get; set; }
    public string SourceServerName { get; set; }
    /// <summary>File name (relative to the table root) to base64 content.</summary>
    public Dictionary<string, string> Files { get; set; } = new();
    public string ExpectedSourceHash { get; set; }
    public bool ExpectedDestinationExists { get; set; }
    public string ExpectedDestinationHash { get; set; }
    public string ExpectedDestinationOrigin { get; set; }
    public DateTime? ExpectedDestinationModifiedUtc { get; set; }
    public bool RequireExactDestination { get; set; }
}
public sealed class ServerOverviewTableTransferResult { public string Outcome { get; set; } public string NewHash { get; set; } public string UndoToken { get; set; } }
public sealed class ServerOverviewTableUndoRequest { public string Kind { get; set; } public string Name { get; set; } public string ExpectedCurrentHash { get; set; } public string ExpectedUndoToken { get; set; } }
public sealed class ServerOverviewUndoResult { public string Outcome { get; set; } }
public sealed class ServerOverviewWorkflowTransferRequest
{
    public string SourceServerId { get; set; }
    public string DestinationServerId { get; set; }
    public Guid WorkflowId { get; set; }
    public string Comment { get; set; }
    public string PlanToken { get; set; }
    public bool DestinationExpected { get; set; }
}
public sealed class ServerOverviewWorkflowTransferPlan { public string PlanToken { get; set; } public bool DestinationExists { get; set; } public bool DestinationRunning { get; set; } }
public sealed class ServerOverviewWorkflowTransferResult { public bool Created { get; set; } public string UndoHandle { get; set; } }
public sealed class ServerOverviewWorkflowUndoRequest { public string UndoHandle { get; set; } }
public sealed class ServerOverviewGlobalValueTransferRequest { public string SourceServerId { get; set; } public string DestinationServerId { get; set; } public string Name { get; set; } public string PlanToken { get; set; } }
public sealed class ServerOverviewGlobalValueComparison { public bool SourceExists { get; set; } public bool DestinationExists { get; set; } public bool SourceHasValue { get; set; } public bool DestinationHasValue { get; set; } public bool SameValue { get; set; } }
public sealed class ServerOverviewGlobalValueTransferPlan { public string PlanToken { get; set; } public bool DestinationHasValue { get; set; } }
public sealed class ServerOverviewGlobalValueTransferResult { public string UndoHandle { get; set; } }
public sealed class ServerOverviewGlobalValueUndoRequest { public string UndoHandle { get; set; } }
/// <summary>A workflow's newest document on one server; Json is null when the workflow is not there.</summary>
public sealed class ServerOverviewWorkflowDocument { public bool Exists { get; set; } public bool Running { get; set; } public string Revision { get; set; } public string Json { get; set; } public string ExpectedRevision { get; set; } public string Comment { get; set; } }
/// <summary>A global variable's stored value on one server.</summary>
public sealed class ServerOverviewGlobalValue { public string Name { get; set; } public bool Exists { get; set; } public bool HasValue { get; set; } public string Value { get; set; } }

public sealed class ServerOverviewController : ControllerBase
{
    /// <summary>
    /// Every refusal caused by a moved item uses this text, including a 409 relayed back from an
    /// attached server, which OnAsync turns into an InvalidOperationException carrying this same
    /// message.
    /// </summary>
    const string ChangedMessage = "The item changed after the preview. Preview again.";
    /// <summary>What a copy replaced, by undo handle: the server it was written to and the content to put back.</summary>
    static readonly ConcurrentDictionary<string, (string ServerId, string Key, string WrittenHash, object Previous)> Undo = new();
    /// <summary>
    /// Undo records for table copies, keyed by the token TransferTable returns; Hash is the content
    /// hash that was written, and a null Previous means undo deletes the table's local files. The
    /// dictionary is also the lock that keeps each check-then-write in TransferTable and UndoTable
    /// from interleaving within this process, and, being static, both undo maps live only as long
    /// as the process.
    /// </summary>
    static readonly ConcurrentDictionary<string, (string Kind, string Name, string Hash, Dictionary<string, string> Previous)> TableUndo = new();

    /// <summary>
    /// Needs only an authenticated caller; an attaching server reads this to learn which features
    /// this server supports.
    /// </summary>
    [HttpGet("ServerOverview/Status")]
    public object Status()
    {
        Authenticated();
        return new { features = new[] { ServerOverviewFeatures.ExactTableResolution } };
    }

    /// <summary>
    /// Only files under this server's own table folder are listed, so built-in data tables that
    /// ReadTable can fall back to do not appear here.
    /// </summary>
    [HttpGet("ServerOverview/TableNames")]
    public ActionResult<ServerOverviewTableNames> GetTableNames(string kind)
    {
        var identity = Authenticated();
        var root = TableRoot(kind);
        // A name is the path relative to the root with the last four characters (".csv") cut off
        // and backslashes turned into slashes, so root/Sub/Orders.csv becomes "Sub/Orders". Data
        // tables are searched in subfolders and lookup tables only in the top folder. Names the
        // caller cannot view are dropped, the rest are sorted case-insensitively, and a missing
        // root gives an empty list.
        var names = Directory.Exists(root)
            ? Directory.EnumerateFiles(root, "*.csv", kind == ServerOverviewTableKinds.DataTable ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(file => Path.GetRelativePath(root, file)[..^4].Replace('\\', '/')).Where(name => CanView(identity, kind, name)).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string>();
        // Total counts the names left after the view filter, not every file found.
        return new ServerOverviewTableNames { Names = names, Total = names.Count };
    }

    [HttpGet("ServerOverview/TableContent")]
    public ActionResult<ServerOverviewTableContent> GetTableContent(string kind, string name)
    {
        // Viewing is checked before anything is read, so a caller without access gets 403 whether
        // or not the table exists.
        if (!CanView(Authenticated(), kind, name)) return StatusCode(403, AdminSecurityService.GatewayDeniedMessage);
        var files = ReadTable(kind, name);
        // A table found neither locally nor built in gives 404; otherwise the Hash sent back is
        // the one TransferTable later expects as ExpectedSourceHash.
        return files == null ? NotFound() : new ServerOverviewTableContent { Hash = Hash(files), Files = files };
    }

    [HttpPost("ServerOverview/TableFingerprints")]
    public ActionResult<List<ServerOverviewTableFingerprint>> GetTableFingerprints([FromBody] ServerOverviewTableFingerprintRequest request)
    {
        var identity = Authenticated();
        // Each name is answered on its own, so one refused or rejected name puts an Error on that
        // entry instead of failing the whole list.
        return request.Names.Select(name =>
        {
            if (!CanView(identity, request.Kind, name)) return new ServerOverviewTableFingerprint { Error = "Not permitted." };
            try
            {
                return Fingerprint(request.Kind, name);
            }
            catch (ArgumentException exception)
            {
                // TablePath and TableRoot throw ArgumentException for an unrecognised name or
                // kind; that message becomes the entry's Error.
                return new ServerOverviewTableFingerprint { Error = exception.Message };
            }
        }).ToList();
    }

    /// <summary>Writes a table copied from another server when the destination is still as previewed.</summary>
    [HttpPost("ServerOverview/TableTransfer")]
    public ActionResult<ServerOverviewTableTransferResult> TransferTable([FromBody] ServerOverviewTableTransferRequest request)
    {
        Administrator();
        lock (TableUndo)
        {
            var current = Fingerprint(request.Kind, request.Name);
            // The copy is refused with 409 if the sent files no longer hash to the previewed
            // source hash, if the destination's existence or hash differs from the preview, or,
            // when exact resolution is asked for, if an existing destination's origin or write
            // time moved. For example, a preview that saw no destination table fails here once
            // someone has created it.
            if (Hash(request.Files) != request.ExpectedSourceHash || current.Exists != request.ExpectedDestinationExists || (current.Exists && current.Hash != request.ExpectedDestinationHash) ||
                (request.RequireExactDestination && current.Exists && (current.Origin != request.ExpectedDestinationOrigin || current.ModifiedUtc != request.ExpectedDestinationModifiedUtc)))
                return Conflict(ChangedMessage);
            // When the destination already holds the exact source content, nothing is written and
            // no undo token is issued.
            if (current.Exists && current.Hash == request.ExpectedSourceHash) return new ServerOverviewTableTransferResult { Outcome = ServerOverviewTableOutcomes.Unchanged, NewHash = current.Hash };
            // Only a table kept in this server's data folder is saved for undo. A built-in or
            // absent destination leaves previous null, so the result is reported as Created and
            // undo deletes the local copy, letting a built-in table show through again.
            var previous = current.Origin == "Server" ? ReadTable(request.Kind, request.Name) : null;
            WriteTable(request.Kind, request.Name, request.Files);
            var token = Guid.NewGuid().ToString("N");
            // The recorded hash is the source hash, which the table should now have; UndoTable
            // compares against it.
            TableUndo[token] = (request.Kind, request.Name, request.ExpectedSourceHash, previous);
            return new ServerOverviewTableTransferResult { Outcome = previous == null ? ServerOverviewTableOutcomes.Created : ServerOverviewTableOutcomes.Replaced, NewHash = request.ExpectedSourceHash, UndoToken = token };
        }
    }

    /// <summary>Puts back what a table copy replaced (or removes a created table) while the copy is unchanged.</summary>
    [HttpPost("ServerOverview/TableUndo")]
    public ActionResult<ServerOverviewUndoResult> UndoTable([FromBody] ServerOverviewTableUndoRequest request)
    {
        Administrator();
        lock (TableUndo)
        {
            // Undo proceeds only if the token is known, was issued for this same kind and name,
            // and both the recorded hash and the table's current hash equal the caller's expected
            // hash. An absent table fingerprints with a null hash, so it never matches.
            if (!TableUndo.TryGetValue(request.ExpectedUndoToken ?? string.Empty, out var undo) || undo.Kind != request.Kind || undo.Name != request.Name ||
                undo.Hash != request.ExpectedCurrentHash || Fingerprint(request.Kind, request.Name).Hash != request.ExpectedCurrentHash)
                return Conflict(ChangedMessage);
            // The token is removed before the write, so each token can be used at most once.
            TableUndo.TryRemove(request.ExpectedUndoToken, out _);
            if (undo.Previous != null) WriteTable(request.Kind, request.Name, undo.Previous);
            else foreach (var extension in new[] { ".csv", ".json" }) System.IO.File.Delete(Path.ChangeExtension(TablePath(request.Kind, request.Name), extension));
            return new ServerOverviewUndoResult { Outcome = undo.Previous != null ? ServerOverviewTableOutcomes.Restored : ServerOverviewTableOutcomes.Removed };
        }
    }

    /// <summary>This server's newest document of a workflow (for an attaching server).</summary>
    [HttpGet("ServerOverview/WorkflowDocument/{id:guid}")]
    public ActionResult<ServerOverviewWorkflowDocument> GetWorkflowDocument(Guid id)
    {
        // Administrators only; a workflow not on this server comes back as a document with Exists
        // false.
        Administrator();
        return LocalWorkflow(id);
    }

    /// <summary>Writes a workflow document on this server (for an attaching server); 409 when its revision moved.</summary>
    [HttpPut("ServerOverview/WorkflowDocument/{id:guid}")]
    public ActionResult<ServerOverviewWorkflowDocument> PutWorkflowDocument(Guid id, [FromBody] ServerOverviewWorkflowDocument document)
    {
        // Revision or running conflicts become 409, which the calling server's OnAsync reports as
        // a change since the preview.
        Administrator();
        try
        {
            return WriteLocalWorkflow(id, document);
        }
        catch (Exception exception) when (exception is WorkflowDesignerRevisionConflictException || exception is WorkflowDesignerRunningConflictException)
        {
            return Conflict(ChangedMessage);
        }
    }

    /// <summary>
    /// Administrators only; an undefined variable comes back with Exists false.
    /// </summary>
    [HttpGet("ServerOverview/GlobalValue")]
    public ActionResult<ServerOverviewGlobalValue> GetGlobalValue(string name)
    {
        Administrator();
        return LocalGlobal(name);
    }

    [HttpPut("ServerOverview/GlobalValue")]
    public ActionResult<ServerOverviewGlobalValue> PutGlobalValue([FromBody] ServerOverviewGlobalValue value)
    {
        Administrator();
        // WriteLocalGlobal throws InvalidOperationException when the variable is not defined here;
        // this route does not catch it.
        return WriteLocalGlobal(value);
    }

    /// <summary>
    /// Reads both sides and returns the plan whose token the caller must send back with the copy.
    /// </summary>
    internal Task<ActionResult<ServerOverviewWorkflowTransferPlan>> PrepareWorkflowTransfer(ServerOverviewWorkflowTransferRequest request) =>
        GuardedAsync(async () => (await WorkflowPlanAsync(request)).Plan);

    /// <summary>
    /// Repeats the review without writing, answering 409 if the plan token or the destination's
    /// existence no longer matches.
    /// </summary>
    internal Task<ActionResult<ServerOverviewWorkflowTransferPlan>> ValidateReviewedWorkflowAsync(ServerOverviewWorkflowTransferRequest request) =>
        GuardedAsync(async () => (await ReviewedWorkflowAsync(request)).Plan);

    /// <summary>Copies the reviewed workflow; beforeWrite runs right before the destination is written.</summary>
    internal Task<ActionResult<ServerOverviewWorkflowTransferResult>> TransferReviewedWorkflowAsync(ServerOverviewWorkflowTransferRequest request, Action beforeWrite) => GuardedAsync(async () =>
    {
        // The review is re-run just before the write, so a change on either server since the plan
        // was made stops the copy.
        var (_, source, destination) = await ReviewedWorkflowAsync(request);
        beforeWrite();
        // ExpectedRevision is the destination revision seen during review; when the destination
        // was absent it is null, which makes the write create the workflow and refuse if one has
        // appeared since.
        var written = await OnAsync(request.DestinationServerId, "PUT", "ServerOverview/WorkflowDocument/" + request.WorkflowId.ToString("D"),
            new ServerOverviewWorkflowDocument { Json = source.Json, ExpectedRevision = destination.Revision, Comment = request.Comment }, () => WriteLocalWorkflow(request.WorkflowId, new() { Json = source.Json, ExpectedRevision = destination.Revision, Comment = request.Comment }));
        var handle = Guid.NewGuid().ToString("N");
        // Only a replacement gets an undo handle, and WrittenHash here holds the new revision
        // rather than a content hash; a newly created workflow has nothing to put back.
        if (destination.Exists) Undo[handle] = (request.DestinationServerId, request.WorkflowId.ToString("D"), written.Revision, destination);
        return new ServerOverviewWorkflowTransferResult { Created = !destination.Exists, UndoHandle = destination.Exists ? handle : null };
    });

    /// <summary>Puts back the workflow a copy replaced, while the destination still holds the copy.</summary>
    internal Task<ActionResult<ServerOverviewUndoResult>> UndoReviewedWorkflowAsync(ServerOverviewWorkflowUndoRequest request, Action beforeWrite) => GuardedAsync(async () =>
    {
        // Undo holds workflow and global value records alike, so a handle that belongs to a global
        // value is refused here just like an unknown one.
        if (!Undo.TryGetValue(request.UndoHandle ?? string.Empty, out var undo) || undo.Previous is not ServerOverviewWorkflowDocument previous) throw new InvalidOperationException(ChangedMessage);
        var id = Guid.Parse(undo.Key);
        var current = await WorkflowOnAsync(undo.ServerId, id);
        // The destination must still be at the revision the copy produced; any later save moves
        // the revision and blocks the undo.
        if (current.Revision != undo.WrittenHash) throw new InvalidOperationException(ChangedMessage);
        beforeWrite();
        // The old JSON is written as a new revision on top of the current one rather than by
        // rolling back history.
        await OnAsync(undo.ServerId, "PUT", "ServerOverview/WorkflowDocument/" + undo.Key, new ServerOverviewWorkflowDocument { Json = previous.Json, ExpectedRevision = current.Revision, Comment = "Restored by Server Overview" },
            () => WriteLocalWorkflow(id, new() { Json = previous.Json, ExpectedRevision = current.Revision, Comment = "Restored by Server Overview" }));
        // The handle is removed only after the restore write succeeds, so a failed write leaves it
        // usable.
        Undo.TryRemove(request.UndoHandle, out _);
        return new ServerOverviewUndoResult { Outcome = ServerOverviewTableOutcomes.Restored };
    });

    internal async Task<ServerOverviewGlobalValueComparison> CompareGlobalValuesAsync(ServerOverviewGlobalValueTransferRequest request)
    {
        Administrator();
        var source = await GlobalOnAsync(request.SourceServerId, request.Name);
        var destination = await GlobalOnAsync(request.DestinationServerId, request.Name);
        // SameValue needs matching HasValue flags and equal values; two variables that both have
        // no stored value carry a null Value and count as the same.
        return new ServerOverviewGlobalValueComparison { SourceExists = source.Exists, DestinationExists = destination.Exists, SourceHasValue = source.HasValue, DestinationHasValue = destination.HasValue, SameValue = source.HasValue == destination.HasValue && source.Value == destination.Value };
    }

    internal Task<ActionResult<ServerOverviewGlobalValueTransferPlan>> PrepareGlobalValueTransfer(ServerOverviewGlobalValueTransferRequest request) =>
        GuardedAsync(async () => (await GlobalPlanAsync(request)).Plan);

    /// <summary>Throws InvalidOperationException when either value changed since the plan was made.</summary>
    internal async Task ValidateGlobalValueTransferAsync(ServerOverviewGlobalValueTransferRequest request)
    {
        Administrator();
        // The plan is rebuilt from fresh reads, so a change to either value since the preview
        // gives a different token.
        if ((await GlobalPlanAsync(request)).Plan.PlanToken != request.PlanToken) throw new InvalidOperationException(ChangedMessage);
    }

    internal Task<ActionResult<ServerOverviewGlobalValueTransferResult>> TransferReviewedGlobalValueAsync(ServerOverviewGlobalValueTransferRequest request, Action beforeWrite) => GuardedAsync(async () =>
    {
        // The destination is always defined here, because GlobalPlanAsync refuses otherwise, so
        // every copy gets an undo handle.
        var (plan, source, destination) = await GlobalPlanAsync(request);
        if (plan.PlanToken != request.PlanToken) throw new InvalidOperationException(ChangedMessage);
        beforeWrite();
        // The whole source record is sent, so a source with no stored value clears the
        // destination's value.
        await GlobalWriteAsync(request.DestinationServerId, source);
        var handle = Guid.NewGuid().ToString("N");
        // WrittenHash hashes the source record's Name, Exists, HasValue and Value. After a
        // successful write, a fresh read of the destination should produce the same record, which
        // is what UndoGlobalValueTransfer compares against.
        Undo[handle] = (request.DestinationServerId, request.Name, Hash(source), destination);
        return new ServerOverviewGlobalValueTransferResult { UndoHandle = handle };
    });

    internal Task<ActionResult<ServerOverviewUndoResult>> UndoGlobalValueTransfer(ServerOverviewGlobalValueUndoRequest request, Action beforeWrite) => GuardedAsync(async () =>
    {
        if (!Undo.TryGetValue(request.UndoHandle ?? string.Empty, out var undo) || undo.Previous is not ServerOverviewGlobalValue previous) throw new InvalidOperationException(ChangedMessage);
        // The destination is re-read and hashed; any edit since the copy changes the hash and
        // blocks the undo.
        if (Hash(await GlobalOnAsync(undo.ServerId, undo.Key)) != undo.WrittenHash) throw new InvalidOperationException(ChangedMessage);
        beforeWrite();
        // Writing the earlier record restores its value, or clears the value when none was stored
        // before.
        await GlobalWriteAsync(undo.ServerId, previous);
        Undo.TryRemove(request.UndoHandle, out _);
        return new ServerOverviewUndoResult { Outcome = ServerOverviewTableOutcomes.Restored };
    });

    /// <summary>
    /// Passes the session cookie, the authentication flag, the CSRF header and the HTTP method to
    /// the shared check.
    /// </summary>
    AdminRequestIdentity Authenticated() => AdminSecurityService.ValidateAuthenticatedRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true, Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);

    AdminRequestIdentity Administrator() => AdminSecurityService.RequireManagementAdministratorRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true, Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);

    /// <summary>
    /// A name that does not map to a table resource is refused even for administrators; otherwise
    /// administrators pass, and other callers need DataTables.View on that resource.
    /// </summary>
    bool CanView(AdminRequestIdentity identity, string kind, string name)
    {
        var resource = AdminSecurityService.GatewayTableResource(kind, name);
        return resource.HasValue && (identity.IsAdministrator || AdminSecurityService.CanCapability(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true, resource.Value.Kind, resource.Value.Key, "DataTables.View"));
    }

    /// <summary>Lookup tables are CSV files (with an optional .json beside) in one folder; data tables CSV files in a tree.</summary>
    static string TableRoot(string kind) => kind switch
    {
        ServerOverviewTableKinds.LookupTable => Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "LookupTables"),
        ServerOverviewTableKinds.DataTable => Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "DataTables"),
        _ => throw new ArgumentException("Unknown table kind.")
    };

    /// <summary>
    /// Names that do not map to a table resource are rejected before any path is built.
    /// </summary>
    static string TablePath(string kind, string name)
    {
        if (AdminSecurityService.GatewayTableResource(kind, name) == null) throw new ArgumentException("Not a table name.");
        // Backslashes become slashes, so "Sub\Orders" and "Sub/Orders" give the same file
        // root/Sub/Orders.csv.
        return Path.Combine(TableRoot(kind), name.Replace('\\', '/') + ".csv");
    }

    /// <summary>The table's files by name relative to its root (base64), or null when it is not on this server.</summary>
    static Dictionary<string, string> ReadTable(string kind, string name)
    {
        var path = TablePath(kind, name);
        // Only data tables fall back to the built-in directory when the data folder has no file;
        // lookup tables do not.
        if (!System.IO.File.Exists(path)) path = kind == ServerOverviewTableKinds.DataTable ? Path.Combine(DataTableController.BuiltInDataTablesDirectory(), name.Replace('\\', '/') + ".csv") : path;
        if (!System.IO.File.Exists(path)) return null;
        // Keys are bare file names, such as "Orders.csv" for "Sub/Orders", which is the form
        // WriteTable checks.
        var files = new Dictionary<string, string> { [Path.GetFileName(path)] = Convert.ToBase64String(System.IO.File.ReadAllBytes(path)) };
        var settings = Path.ChangeExtension(path, ".json");
        // The settings file beside the CSV is included only for lookup tables.
        if (kind == ServerOverviewTableKinds.LookupTable && System.IO.File.Exists(settings)) files[Path.GetFileName(settings)] = Convert.ToBase64String(System.IO.File.ReadAllBytes(settings));
        return files;
    }

    static void WriteTable(string kind, string name, Dictionary<string, string> files)
    {
        var path = TablePath(kind, name);
        // Subfolders of a nested data table name are created before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        foreach (var file in files)
        {
            // A key may name only this table's own CSV or settings file, so incoming content
            // cannot be written to any other file in the folder.
            if (file.Key != Path.GetFileName(path) && file.Key != Path.GetFileName(Path.ChangeExtension(path, ".json"))) throw new ArgumentException("A table file does not belong to the table.");
            System.IO.File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(path), file.Key), Convert.FromBase64String(file.Value));
        }
    }

    /// <summary>Origin "Server" for a table kept in this server's data folder, "BuiltIn" for one shipped with the program.</summary>
    static ServerOverviewTableFingerprint Fingerprint(string kind, string name)
    {
        var files = ReadTable(kind, name);
        // An absent table gives Exists false and a null hash and origin.
        if (files == null) return new ServerOverviewTableFingerprint();
        var path = TablePath(kind, name);
        // Whether the data-folder file exists decides the origin: if the table was found only
        // through the built-in fallback it is "BuiltIn" and has no write time.
        var local = System.IO.File.Exists(path);
        return new ServerOverviewTableFingerprint { Exists = true, Hash = Hash(files), Origin = local ? "Server" : "BuiltIn", ModifiedUtc = local ? System.IO.File.GetLastWriteTimeUtc(path) : null };
    }

    /// <summary>
    /// A file map is ordered by key first, so the same files inserted in a different order hash
    /// alike; any other value is JSON-serialised as is, so a string is hashed with its quotes. The
    /// result is lowercase hex SHA-256.
    /// </summary>
    static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value is Dictionary<string, string> files ? files.OrderBy(file => file.Key, StringComparer.Ordinal) : value)))).ToLowerInvariant();

    static ServerOverviewWorkflowDocument LocalWorkflow(Guid id)
    {
        // A workflow that is not hosted yields null here, so Running is reported false.
        var hosted = WorkflowHost.Instance.GetWorkflow(id);
        try
        {
            var document = WorkflowHost.Instance.CaptureWorkflowDesignerDocument(id, "server-overview");
            return new ServerOverviewWorkflowDocument { Exists = true, Running = hosted?.IsRunning == true, Revision = document.Revision, Json = document.WorkflowPatternJson };
        }
        catch (KeyNotFoundException)
        {
            // A workflow the designer cannot find gives Exists false and a null Revision, which
            // later counts as "create" in WriteLocalWorkflow.
            return new ServerOverviewWorkflowDocument();
        }
    }

    /// <summary>Replaces a hosted workflow through the designer's revisioned publish; a new one is written as its first version.</summary>
    static ServerOverviewWorkflowDocument WriteLocalWorkflow(Guid id, ServerOverviewWorkflowDocument document)
    {
        var bytes = Encoding.UTF8.GetBytes(document.Json);
        // The JSON is checked before anything is written, so invalid content never reaches the
        // workflow store.
        WorkflowController.ValidateWorkflowDesignerSavePreflight(document.Json);
        if (document.ExpectedRevision != null)
            return new ServerOverviewWorkflowDocument { Exists = true, Revision = WorkflowHost.Instance.ReplaceWorkflowPatternRevisioned(id, bytes, document.ExpectedRevision, document.Comment).Revision };
        // Without one the call may only create: an existing workflow gives a revision conflict,
        // which becomes 409.
        if (LocalWorkflow(id).Exists) throw new WorkflowDesignerRevisionConflictException();
        Directory.CreateDirectory(WorkflowArchivePathSecurity.ResolveDirectory(WorkflowHost.WorkflowsDirectory, id.ToString()));
        // A new workflow is stored as its first version file in its own directory under the
        // workflows folder.
        System.IO.File.WriteAllBytes(WorkflowArchivePathSecurity.ResolveVersion(WorkflowHost.WorkflowsDirectory, id.ToString(), "1.hl7Workflow"), bytes);
        // The result is read back so the caller gets the revision the new file was given.
        return LocalWorkflow(id);
    }

    /// <summary>
    /// On "self" the document is read directly; for any other id the same GET route is called on
    /// the attached server.
    /// </summary>
    Task<ServerOverviewWorkflowDocument> WorkflowOnAsync(string serverId, Guid id) =>
        OnAsync(serverId, "GET", "ServerOverview/WorkflowDocument/" + id.ToString("D"), null, () => LocalWorkflow(id));

    async Task<(ServerOverviewWorkflowTransferPlan Plan, ServerOverviewWorkflowDocument Source, ServerOverviewWorkflowDocument Destination)> WorkflowPlanAsync(ServerOverviewWorkflowTransferRequest request)
    {
        Administrator();
        var source = await WorkflowOnAsync(request.SourceServerId, request.WorkflowId);
        // A missing source stops the plan with a 409; a missing destination is allowed and means
        // the copy will create it.
        if (!source.Exists) throw new InvalidOperationException("The workflow is not on the source server.");
        var destination = await WorkflowOnAsync(request.DestinationServerId, request.WorkflowId);
        // The token joins the two revisions, so it changes when either side is saved again. With
        // the destination absent its revision is null, and the hashed string is just the source
        // revision followed by "|".
        return (new ServerOverviewWorkflowTransferPlan { PlanToken = Hash(source.Revision + "|" + destination.Revision), DestinationExists = destination.Exists, DestinationRunning = destination.Running }, source, destination);
    }

    async Task<(ServerOverviewWorkflowTransferPlan Plan, ServerOverviewWorkflowDocument Source, ServerOverviewWorkflowDocument Destination)> ReviewedWorkflowAsync(ServerOverviewWorkflowTransferRequest request)
    {
        var current = await WorkflowPlanAsync(request);
        // The caller's existence expectation is checked as well as the token, so the
        // create-or-replace choice shown at preview is still the one carried out.
        if (current.Plan.PlanToken != request.PlanToken || current.Plan.DestinationExists != request.DestinationExpected) throw new InvalidOperationException(ChangedMessage);
        return current;
    }

    static ServerOverviewGlobalValue LocalGlobal(string name)
    {
        var variables = GlobalVariables.Instance;
        // An undefined variable gives Exists false with no value, which both GlobalPlanAsync and
        // WriteLocalGlobal refuse.
        if (variables.GetVariableDefinition(name) == null) return new ServerOverviewGlobalValue { Name = name };
        var has = variables.HasStoredValue(name);
        return new ServerOverviewGlobalValue { Name = name, Exists = true, HasValue = has, Value = has ? variables.GetStoredValueForEditing(name) : null };
    }

    /// <summary>Stores (or clears) the value of a global variable this server defines.</summary>
    static ServerOverviewGlobalValue WriteLocalGlobal(ServerOverviewGlobalValue value)
    {
        // A value is written only to a variable this server already defines; this method never
        // creates definitions.
        if (!LocalGlobal(value.Name).Exists) throw new InvalidOperationException("The global variable is not defined on the destination server.");
        if (value.HasValue) GlobalVariables.Instance.SetValueIfGlobalVariable(value.Name, value.Value);
        else GlobalVariables.Instance.ClearStoredValue(value.Name);
        // The record is read back so the caller sees what was actually stored.
        return LocalGlobal(value.Name);
    }

    Task<ServerOverviewGlobalValue> GlobalOnAsync(string serverId, string name) =>
        OnAsync(serverId, "GET", "ServerOverview/GlobalValue", null, () => LocalGlobal(name), "?name=" + Uri.EscapeDataString(name ?? string.Empty));

    Task<ServerOverviewGlobalValue> GlobalWriteAsync(string serverId, ServerOverviewGlobalValue value) =>
        OnAsync(serverId, "PUT", "ServerOverview/GlobalValue", value, () => WriteLocalGlobal(value));

    async Task<(ServerOverviewGlobalValueTransferPlan Plan, ServerOverviewGlobalValue Source, ServerOverviewGlobalValue Destination)> GlobalPlanAsync(ServerOverviewGlobalValueTransferRequest request)
    {
        Administrator();
        var source = await GlobalOnAsync(request.SourceServerId, request.Name);
        var destination = await GlobalOnAsync(request.DestinationServerId, request.Name);
        if (!source.Exists || !destination.Exists) throw new InvalidOperationException("The global variable must be defined on both servers.");
        // The token hashes the two record hashes, so a change to either value, or to whether it
        // has one, gives a new token.
        return (new ServerOverviewGlobalValueTransferPlan { PlanToken = Hash(Hash(source) + "|" + Hash(destination)), DestinationHasValue = destination.HasValue }, source, destination);
    }

    /// <summary>Runs locally for "self", else relays to the attached server; 409 becomes InvalidOperationException, other failures HttpRequestException.</summary>
    async Task<T> OnAsync<T>(string serverId, string method, string path, object body, Func<T> local, string query = "")
    {
        // "self" runs the local function directly; any other id is relayed to the attachment with
        // that id.
        if (serverId == "self") return local();
        var response = await AdminSecurityService.RelayToAttachedServerAsync(AdminSecurityService.GetAttachmentSnapshot(serverId), new AdminRelayRequest
        {
            Method = method, Path = path, QueryString = query, Accept = "application/json",
            BodyBytes = body == null ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body)), ContentType = body == null ? null : "application/json"
        }, null);
        // A 409 from the attached server means its own check found a change, so it is reported as
        // a change here too.
        if (response.StatusCode == 409) throw new InvalidOperationException(ChangedMessage);
        // A 401 or 403 from the attached server is reported as a refusal here.
        if (response.StatusCode is 401 or 403) throw new UnauthorizedAccessException(AdminSecurityService.GatewayDeniedMessage);
        if (response.StatusCode is < 200 or >= 300) throw new HttpRequestException("The attached server answered " + response.StatusCode + ".");
        // Any other 2xx answer is read as JSON of the expected type.
        return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(response.ContentBytes));
    }

    /// <summary>A change since the preview answers 409, a refusal 403 and an unreachable or failing server 502.</summary>
    async Task<ActionResult<T>> GuardedAsync<T>(Func<Task<T>> action)
    {
        // Exceptions of other types, such as ArgumentException, are not caught here and reach the
        // caller unchanged.
        try
        {
            return await action();
        }
        catch (Exception exception) when (exception is InvalidOperationException || exception is WorkflowDesignerRevisionConflictException || exception is WorkflowDesignerRunningConflictException)
        {
            return Conflict(exception.Message);
        }
        catch (UnauthorizedAccessException exception)
        {
            return StatusCode(403, exception.Message);
        }
        catch (HttpRequestException exception)
        {
            return StatusCode(502, exception.Message);
        }
    }
}
