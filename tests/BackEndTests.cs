// The back end (003 + 011) run as its own process, DravaZoDesktopServer --desktop-experiment <empty folder> <port>,
// on free loopback ports. The licence server is outside and refuses (or is not set): every test runs behind the
// licence check, so the jobs the code gates on a licence are tested as refused.
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>One back end with an MLLP workflow file in its data folder.</summary>
public sealed class BackEnd : IDisposable
{
    /// <summary>
    /// Runs the desktop back end as a child `dotnet` process on a temporary data folder and picked
    /// loopback ports, and drives it over HTTP and MCP. BackEnd writes any workflow and marker
    /// files into the folder before the process starts. It gathers the process's standard output
    /// and waits for the started line, then Stop ends the process with a "stop" line. Its Send, Mcp
    /// and Call helpers return parsed JSON replies. BackEndTests share one back end across their
    /// tests, so its state carries from one test to the next, while BehindTheLicenceTests call the
    /// in-process host directly.
    /// </summary>
    public readonly Guid WorkflowId = Guid.NewGuid();
    public readonly int Port = Tests.Flow.FreePort(), MllpPort = Tests.Flow.FreePort();
    /// <summary>
    /// Deleted again in Dispose. Any IOException from the delete is ignored.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("h003-backend-").FullName;
    /// <summary>
    /// Written from the output event thread and read by tests, so every access goes through lock
    /// (Lines).
    /// </summary>
    public readonly List<string> Lines = new();
    public readonly HttpClient Http;
    public readonly Process Process;

    /// <summary>
    /// The only public constructor, which the class fixture of BackEndTests uses; it writes the
    /// MLLP workflow and the marker file.
    /// </summary>
    public BackEnd() : this(true) { }

    internal BackEnd(bool withWorkflow, Action<string>? prepare = null)
    {
        // Runs before any workflow is written and before the process starts, so every file it
        // writes is already there when the back end starts. Callers that pass false write the
        // .desktop-experiment marker themselves where they need it.
        prepare?.Invoke(Folder);
        if (withWorkflow)
        {
            WriteWorkflow(Workflows(Folder), WorkflowId, "1", MllpReceiver(WorkflowId, MllpPort));
            File.WriteAllText(Path.Combine(Folder, ".desktop-experiment"), "");
        }
        Process = Start("--desktop-experiment", Folder, Port.ToString());
        // The handler is attached before BeginOutputReadLine, so no early line is missed.
        Process.OutputDataReceived += (_, line) => { if (line.Data != null) lock (Lines) Lines.Add(line.Data); };
        Process.BeginOutputReadLine();
        // The trailing slash on the base address makes relative paths such as "mcp" or
        // "WorkflowHost/Ping" resolve under the root.
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(60) };
        // The wait also ends when the process exits. The returned text is then checked for the
        // started line, so a back end that died fails here with its whole output as the message.
        Assert.True(Tests.Flow.Until(() => Output, text => text.Contains("DESKTOP_HOST_STARTED") || Process.HasExited, 60).Contains("DESKTOP_HOST_STARTED"), Output);
    }

    public string Output { get { lock (Lines) return string.Join("\n", Lines); } }

    /// <summary>Where the back end keeps its workflows: <ProgramData>/landario/DravaZoIntegrationServer/Workflows/<id>/<version>.hl7Workflow.</summary>
    public static string Workflows(string programData) => Path.Combine(programData, "landario", "DravaZoIntegrationServer", "Workflows");

    public static void WriteWorkflow(string workflows, Guid id, string version, params JObject[] settings)
    {
        var directory = Directory.CreateDirectory(Path.Combine(workflows, id.ToString())).FullName;
        // The "ADT in" name written here is the workflowName that the log-approval test later
        // expects.
        File.WriteAllText(Path.Combine(directory, version + ".hl7Workflow"), new JObject { ["Name"] = "ADT in", ["WorkflowId"] = id.ToString(), ["WorkflowPattern"] = new JArray(settings) }.ToString());
    }

    /// <summary>An MLLP receiver (the workflow's id) that ACKs each message AA.</summary>
    public static JObject MllpReceiver(Guid id, int port) => Tests.Flow.S<DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting>(id,
        new { Name = "ADT in", Server = "127.0.0.1", Port = port, MessageType = 1, ReturnApplicationAccept = true });

    public static Process Start(params string[] args)
    {
        // Standard input is redirected so that Stop can send the "stop" line. Without
        // DOTNET_HOST_PATH, `dotnet` is looked up on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DravaZoDesktopServer.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        // Standard error is read and thrown away, so the child never blocks on a full unread pipe.
        process.ErrorDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    public int Stop()
    {
        if (!Process.HasExited)
        {
            Process.StandardInput.WriteLine("stop");
            // A back end that has not exited within 60 s is killed together with its child
            // processes.
            if (!Process.WaitForExit(60000)) Process.Kill(true);
        }
        // The wait without a timeout also lets the redirected output finish draining into Lines
        // before the exit code is read.
        Process.WaitForExit();
        return Process.ExitCode;
    }

    public void Dispose()
    {
        Stop();
        Http.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    public async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        // A string body is sent as it stands, so "" sends an empty body and "\"xx\"" sends a raw
        // JSON string. Any other object is serialized with JToken.FromObject.
        if (body != null) request.Content = new StringContent(body as string ?? JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        // An empty reply, such as a 204, gives a null Body. The approval polls rely on this, since
        // they keep looping while Body is null.
        return (response.StatusCode, text.Length == 0 ? null! : JToken.Parse(text));
    }

    /// <summary>Creates an MCP connection (Settings > MCP) and returns its id and bearer token.</summary>
    public async Task<(string ClientId, string Token)> CreateClient(bool mayReadErrors = true, bool mayAskForLogs = true)
    {
        var (status, body) = await Send(HttpMethod.Post, "WorkflowHost/WorkflowDesignerMcpConfiguration/Clients", new { Name = "test", MayReadErrorMessages = mayReadErrors, MayAskForLogData = mayAskForLogs });
        Assert.Equal(HttpStatusCode.OK, status);
        // The reply carries the id and bearer token in camelCase as clientId and token.
        return ((string)body["clientId"]!, (string)body["token"]!);
    }

    /// <summary>One MCP request over the HTTP transport; returns the JSON-RPC reply.</summary>
    public async Task<JObject> Mcp(string token, string method, object parameters)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "mcp")
        {
            Content = new StringContent(new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = JToken.FromObject(parameters) }.ToString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        // A null token sends no Authorization header at all, which the refusal check in the MCP
        // test relies on.
        if (token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // Handles both reply forms. For an event stream such as "event: message\ndata: {...}", the
        // last "data: " line minus its 6-character prefix is parsed; with no such line, the whole
        // body is parsed as JSON.
        var data = text.Split('\n').Where(line => line.StartsWith("data: ")).Select(line => line[6..]).LastOrDefault() ?? text;
        return JObject.Parse(data);
    }

    public Task<JObject> Call(string token, string tool, object arguments) => Mcp(token, "tools/call", new { name = tool, arguments });
}

public class BackEndStartTests
{
    [Fact]
    public void Starts_prints_its_phases_and_stops_on_stop()
    {
        // No workflow file and no marker file. Only the startup phases and the licence outcome are
        // checked.
        using var backEnd = new BackEnd(false);
        var output = backEnd.Output;
        foreach (var phase in new[] { "BACKEND_MAIN", "ISOLATED_PROFILE_READY", "WORKFLOWS_STARTED", "HOST_LISTENING", "DOCUMENT_VALIDATION_PENDING" })
            Assert.Contains("DESKTOP_PHASE " + phase + " elapsedMs=", output);
        Assert.Contains($"DESKTOP_HOST_STARTED http://127.0.0.1:{backEnd.Port}/dravazoweb/", output);
        // Behind the licence check: the outcome is a refusal or an unreachable service, never VALID.
        Assert.Matches("DESKTOP_PHASE DOCUMENT_VALIDATION_(INVALID|FAILED) ", Tests.Flow.Until(() => backEnd.Output, text => text.Contains("DOCUMENT_VALIDATION_I") || text.Contains("DOCUMENT_VALIDATION_F"), 40));
        // A clean stop on the "stop" line must give exit code 0.
        Assert.Equal(0, backEnd.Stop());
    }

    // Workflow files started together, each on its own engine: every one of them listens. The back end runs as on a
    // 64-core machine, so that its thread pool starts all the receivers at once (on two cores they start one by one).
    [Fact]
    public void Many_workflow_files_all_listen_after_one_start()
    {
        // Distinct drops any port picked twice, so fewer than 30 workflows may be written. Every
        // port that remains must still answer.
        var ports = Enumerable.Range(0, 30).Select(_ => Tests.Flow.FreePort()).Distinct().ToArray();
        // Set before BackEnd starts the process so the child inherits it. It is cleared in finally
        // so later back ends start with the real core count.
        Environment.SetEnvironmentVariable("DOTNET_PROCESSOR_COUNT", "64");
        try
        {
            using var backEnd = new BackEnd(false, folder =>
            {
                foreach (var port in ports)
                {
                    var id = Guid.NewGuid();
                    BackEnd.WriteWorkflow(BackEnd.Workflows(folder), id, "1", BackEnd.MllpReceiver(id, port));
                }
                File.WriteAllText(Path.Combine(folder, ".desktop-experiment"), "");
            });
            // Each workflow listens on its own port and must acknowledge an HL7 message with AA.
            Assert.All(ports, port => Assert.Contains("MSA|AA", Tests.Flow.MllpSend(port, Tests.Flow.Hl7)));
        }
        finally { Environment.SetEnvironmentVariable("DOTNET_PROCESSOR_COUNT", null); }
    }

    [Fact]
    public void Refuses_bad_arguments_with_exit_code_2()
    {
        // No arguments, a relative data folder, and an unknown switch: each must exit with code 2.
        foreach (var args in new[] { new string[0], new[] { "--desktop-experiment", "relative/folder", "47000" }, new[] { "--other", "/tmp/x", "47000" } })
        {
            using var process = BackEnd.Start(args);
            // Closing standard input means a process that did start would read end of input rather
            // than wait for a "stop" line.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(2, process.ExitCode);
        }
    }
}

public class BackEndTests : IClassFixture<BackEnd>
{
    readonly BackEnd backEnd;

    public BackEndTests(BackEnd backEnd) => this.backEnd = backEnd;

    // The workflow file in the data folder runs at start: an HL7 message in over MLLP, an ACK out, and the host
    // counts it. read_logs waits for the designer page's approval; the approved read is served from the message log
    // only behind the licence check, so here it is refused.
    [Fact]
    public async Task Workflow_file_runs_at_start_and_read_logs_waits_for_page_approval()
    {
        // The acknowledgement echoes the message control id MSG0001 from the sent message.
        Assert.Contains("MSA|AA|MSG0001", Tests.Flow.MllpSend(backEnd.MllpPort, Tests.Flow.Hl7));
        // Standard output carries the startup lines the launcher reads (and logs): no message text on it.
        Assert.DoesNotContain("PID|1", backEnd.Output);
        var (clientId, token) = await backEnd.CreateClient();
        var runtime = (await backEnd.Call(token, "get_runtime", new { workflowId = backEnd.WorkflowId }))["result"]!["structuredContent"]!;
        // At least one and not exactly one, because the fixture is shared and other tests send
        // messages to the same workflow.
        Assert.True((long)runtime["workflows"]![0]!["messagesReceived"]! >= 1);
        var arguments = new { workflowId = backEnd.WorkflowId, count = 1, parts = new[] { "message", "response" } };
        // No designer page holds a grant yet.
        Assert.Contains("Open this workflow in the Workflow Designer", (await backEnd.Call(token, "read_logs", arguments)).ToString());

        // GrantId starts as Guid.Empty and is replaced through `with` once the grant reply gives
        // the real one.
        var page = new { GrantId = Guid.Empty, PageInstanceId = Guid.NewGuid(), BrowserSessionId = Guid.NewGuid() };
        var (status, grant) = await backEnd.Send(HttpMethod.Post, "WorkflowHost/WorkflowDesignerMcpPageBroker/Grant", new
        {
            WorkflowId = backEnd.WorkflowId, ClientId = clientId, HostPageKey = "log-watch", PageReference = "page-1",
            page.PageInstanceId, page.BrowserSessionId, AllowLogDataSharing = true
        });
        Assert.Equal(HttpStatusCode.OK, status);
        page = page with { GrantId = (Guid)grant["grantId"]! };
        // Started but not awaited. The call stays pending until the page's decision arrives, which
        // the check that it has not completed confirms.
        var read = backEnd.Call(token, "read_logs", arguments);
        var query = $"grantId={page.GrantId}&pageInstanceId={page.PageInstanceId}&browserSessionId={page.BrowserSessionId}";
        JToken approval = null!;
        // Polls up to 200 times at 50 ms, about 10 s, until the approval request appears. Body
        // stays null while the reply is empty.
        for (int i = 0; i < 200 && approval == null; i++, await Task.Delay(50))
            approval = (await backEnd.Send(HttpMethod.Get, "WorkflowHost/WorkflowDesignerMcpPageBroker/LogApproval?" + query)).Body;
        Assert.NotNull(approval);
        Assert.Equal("ADT in", (string)approval["workflowName"]!);
        Assert.False(read.IsCompleted);
        var decision = await backEnd.Send(HttpMethod.Post, "WorkflowHost/WorkflowDesignerMcpPageBroker/LogDecision",
            new { page.GrantId, page.PageInstanceId, page.BrowserSessionId, RequestId = (Guid)approval["requestId"]!, Decision = 1 });
        Assert.Equal(HttpStatusCode.NoContent, decision.Status);
        Assert.True((bool)(await read)["result"]!["isError"]!);
        // A denied read tells the caller so.
        var denied = backEnd.Call(token, "read_logs", arguments);
        for (int i = 0; i < 200 && (approval = (await backEnd.Send(HttpMethod.Get, "WorkflowHost/WorkflowDesignerMcpPageBroker/LogApproval?" + query)).Body) == null; i++)
            await Task.Delay(50);
        await backEnd.Send(HttpMethod.Post, "WorkflowHost/WorkflowDesignerMcpPageBroker/LogDecision",
            new { page.GrantId, page.PageInstanceId, page.BrowserSessionId, RequestId = (Guid)approval["requestId"]!, Decision = 0 });
        Assert.Contains("The user denied sharing the requested log data.", (await denied).ToString());
    }

    // A message posted to the running workflow (with curl's form content type) goes through it as its receiver would
    // take it, and the workflow still answers on its own port afterwards.
    [Fact]
    public async Task Posted_message_runs_through_the_workflow_which_keeps_listening()
    {
        // Sent with the form content type that curl uses by default, and with the control id
        // changed to POST0001 so the acknowledgement can be told apart.
        using var content = new StringContent(Tests.Flow.Hl7.Replace("MSG0001", "POST0001"), Encoding.UTF8, "application/x-www-form-urlencoded");
        var reply = await (await backEnd.Http.PostAsync($"WorkflowHost/ProcessMessage/{backEnd.WorkflowId}", content)).Content.ReadAsStringAsync();
        Assert.Contains("MSA|AA|POST0001", reply);
        // Sending over MLLP afterwards shows the workflow's own receiver is still listening.
        Assert.Contains("MSA|AA|MSG0001", Tests.Flow.MllpSend(backEnd.MllpPort, Tests.Flow.Hl7));
    }

    [Fact]
    public async Task Mcp_lists_its_tools_and_get_runtime_answers_a_registered_client_only()
    {
        // A client without the error-message permission can still list tools and call get_runtime.
        var (_, token) = await backEnd.CreateClient(mayReadErrors: false);
        var tools = (await backEnd.Mcp(token, "tools/list", new { }))["result"]!["tools"]!.Select(tool => (string)tool["name"]!).ToArray();
        Assert.Contains("get_runtime", tools);
        Assert.Contains("read_logs", tools);

        Assert.True((bool)(await backEnd.Call(null!, "get_runtime", new { }))["result"]!["isError"]!);
        // A token with one extra character counts as unregistered and is refused like a missing
        // one.
        Assert.True((bool)(await backEnd.Call(token + "0", "get_runtime", new { }))["result"]!["isError"]!);
        var runtime = (await backEnd.Call(token, "get_runtime", new { }))["result"]!["structuredContent"]!;
        Assert.NotEqual("valid", (string)runtime["licenseState"]!);
        var workflow = runtime["workflows"]!.Single(item => (Guid)item["workflowId"]! == backEnd.WorkflowId);
        // Single also asserts that the fixture's workflow appears exactly once in the runtime
        // list.
        Assert.Equal("Running", (string)workflow["state"]!);

    }

    // Both documentation routes capture the workflow only behind the licence check: refused here.
    [Fact]
    public async Task Documentation_routes_are_refused_behind_the_licence_check()
    {
        foreach (var path in new[] { "Documentation", "Documentation/Full" })
        {
            var (status, body) = await backEnd.Send(HttpMethod.Get, $"Workflow/{backEnd.WorkflowId}/{path}");
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("Workflow documentation could not be generated.", (string)body["errorMessage"]!);
        }
    }

    // The protected-draft routes: their guards answer first (route, body, size); every operation then captures the
    // workflow behind the licence check and is refused with the generic draft error.
    [Fact]
    public async Task Safe_draft_routes_keep_their_guards_and_are_refused_behind_the_licence_check()
    {
        var route = $"Workflow/{backEnd.WorkflowId}/SafeDraft";
        var version = new { DraftId = "d", DraftRevision = 1, BaseRevision = "sha256:" + new string('0', 64) };
        // A route id that is not a GUID does not match the route and gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await backEnd.Send(HttpMethod.Post, "Workflow/not-a-guid/SafeDraft")).Status);
        // The empty body from Send is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await backEnd.Send(HttpMethod.Put, route, "")).Status);
        // Over 256 KiB: Kestrel refuses the body; the host's error envelope reports it.
        var large = await backEnd.Send(HttpMethod.Put, route, "\"" + new string('x', 300000) + "\"");
        Assert.Equal("BadHttpRequestException", (string)large.Body["errorType"]!);
        foreach (var (method, path, body) in new (HttpMethod, string, object?)[]
        {
            (HttpMethod.Get, route, null), (HttpMethod.Post, route, null), (HttpMethod.Put, route, new { version.DraftId, version.DraftRevision, version.BaseRevision, Changes = new object[0] }),
            (HttpMethod.Delete, route, version), (HttpMethod.Post, route + "/Publish", version)
        })
        {
            var (status, reply) = await backEnd.Send(method, path, body);
            // Every draft operation past the guards answers 500 with the generic draft.unavailable
            // code.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal("draft.unavailable", (string)reply["code"]!);
        }
    }
}

// The documentation and protected-draft routes check the licence first; each job here begins behind that check with
// what the route calls next, as the back end joins it (the licence is never made to pass).
[Collection("Engine")]
public class BehindTheLicenceTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this initialization runs before each test.
    /// </summary>
    public BehindTheLicenceTests() => Tests.Flow.Init();

    static string Workflows => IntegrationHost.Server.WorkflowHost.WorkflowsDirectory;

    static (string Json, string Revision) Capture(Guid id)
    {
        // Captures the stored workflow as pattern JSON plus its revision. The tests below pass the
        // revision on as the expected base.
        var document = IntegrationHost.Server.WorkflowHost.Instance.CaptureWorkflowDesignerDocument(id, "documentation");
        return (document.WorkflowPatternJson, document.Revision);
    }

    [Fact]
    public void Documentation_names_a_filter_step_a_filter()
    {
        Guid id = Guid.NewGuid(), filter = Guid.NewGuid();
        var receiver = BackEnd.MllpReceiver(id, 2575);
        // Links the receiver to the filter setting by the filter's id, so the documentation should
        // label that step a filter.
        receiver["Filters"] = filter;
        BackEnd.WriteWorkflow(Workflows, id, "1", receiver, Tests.Flow.Filter(filter, id, "MSH-9.1", DravaZo.MessageFilters.StringMessageFilterComparers.Equals, "ADT"));
        var (json, revision) = Capture(id);
        var full = IntegrationHost.Server.SafeWorkflowDocumentationProjection.BuildFull(id, revision, JObject.Parse(json));
        Assert.Contains("<small>Filter</small>", full.Html);
    }

    [Fact]
    public void Published_draft_over_version_3_is_what_the_host_then_loads()
    {
        var id = Guid.NewGuid();
        // Versions 1 to 3 are written with ports 43901 to 43903.
        foreach (var version in new[] { 1, 2, 3 })
            BackEnd.WriteWorkflow(Workflows, id, version.ToString(), BackEnd.MllpReceiver(id, 43900 + version));
        // Drafts are kept in a separate temporary folder, not in the host's workflows directory.
        var store = new IntegrationHost.Server.WorkflowSafeDraftStore(new IntegrationHost.Server.WorkflowSafeDraftFilePersistence(Directory.CreateTempSubdirectory("h003-drafts-").FullName));
        var owner = IntegrationHost.Server.WorkflowSafeDraftStore.HashScope("local-principal", "tests");
        var live = Capture(id);
        // The draft is opened on the captured live document and revision.
        var draft = store.Open(owner, "server", id, live.Json, live.Revision);
        draft = store.Update(owner, "server", id, new IntegrationHost.Types.WorkflowSafeDraftUpdateRequest
        {
            DraftId = draft.DraftId, ExpectedDraftRevision = draft.DraftRevision, ExpectedBaseRevision = draft.BaseRevision,
            Changes = { new IntegrationHost.Types.WorkflowSafeDraftChange { Operation = IntegrationHost.Types.WorkflowSafeDraftOperation.ConfigureMllp, NodeId = draft.Nodes[0].NodeId, Port = 43999 } }
        }, live.Revision);
        var host = IntegrationHost.Server.WorkflowHost.Instance;
        // The first callback supplies the current live document. The second validates the draft
        // JSON, preflights it and replaces the workflow, both against the expected revision, then
        // returns the stored JSON and revision.
        var published = host.ExecuteProtectedWorkflowDraftPublish(() => store.Publish(owner, "server", id,
            new IntegrationHost.Types.WorkflowSafeDraftVersionRequest { DraftId = draft.DraftId, ExpectedDraftRevision = draft.DraftRevision, ExpectedBaseRevision = draft.BaseRevision },
            () => Capture(id), (json, expectedRevision) =>
            {
                IntegrationHost.Server.WorkflowController.ValidateWorkflowDesignerSavePreflight(json);
                var bytes = Encoding.UTF8.GetBytes(json);
                host.PreflightWorkflowPatternRevisioned(id, bytes, expectedRevision);
                var response = host.ReplaceWorkflowPatternRevisioned(id, bytes, expectedRevision, "Published protected structural draft");
                return (response.WorkflowPatternJson, response.Revision);
            }));
        // The host's current revision must equal the base revision the published draft reports.
        Assert.Equal(published.BaseRevision, (string)host.GetWorkflow(id).WorkflowRevision["Id"]!);
        Assert.Equal(43999, (int)JObject.Parse(Capture(id).Json)["WorkflowPattern"]![0]!["Port"]!);
    }
}

// The host's own settings routes (WorkflowHostController, LogSettingController, GlobalVariableSettingController). In
// the desktop back end the user is its administrator and management needs no licence (AdminSecurityService).
public class HostSettingsBackEndTests
{
    [Fact]
    public async Task Ping_name_and_tint_round_trip_through_the_host()
    {
        using var backEnd = new BackEnd(false);
        var (status, ping) = await backEnd.Send(HttpMethod.Get, "WorkflowHost/Ping");
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(Guid.TryParse((string)ping["instanceId"]!, out _));
        // A second ping returns the same instance id, so the id stays stable across requests.
        Assert.Equal((string)ping["instanceId"]!, (string)(await backEnd.Send(HttpMethod.Get, "WorkflowHost/Ping")).Body["instanceId"]!);

        Assert.Equal(JTokenType.Null, (await backEnd.Send(HttpMethod.Get, "WorkflowHost/GeneralSettings")).Body["serverTint"]!.Type);
        var (saved, settings) = await backEnd.Send(HttpMethod.Post, "WorkflowHost/GeneralSettings", new { ServerTint = "Teal" });
        Assert.Equal(HttpStatusCode.OK, saved);
        // The tint is stored and returned as its number. "Teal" is read back as 2.
        Assert.Equal(2, (int)settings["serverTint"]!);
        Assert.Equal(2, (int)(await backEnd.Send(HttpMethod.Get, "WorkflowHost/GeneralSettings")).Body["serverTint"]!);
        // A number outside the accepted tints is refused with an error message.
        var refused = await backEnd.Send(HttpMethod.Post, "WorkflowHost/GeneralSettings", new { ServerTint = 99 });
        Assert.Equal("The tint is not valid.", (string)refused.Body["errorMessage"]!);

        // The name travels URL-encoded in the path. The reply body is the decoded plain text.
        Assert.Equal("Lab one", await (await backEnd.Http.PostAsync("WorkflowHost/InstanceName/Lab%20one", null)).Content.ReadAsStringAsync());
        Assert.Equal("Lab one", (string)(await backEnd.Send(HttpMethod.Get, "WorkflowHost/Ping")).Body["instanceName"]!);
    }

    // The log settings and global variables the host keeps in its data folder are read at start and served.
    [Fact]
    public async Task Log_settings_and_global_variable_metadata_come_from_the_hosts_stores()
    {
        var workflow = Guid.NewGuid();
        using var backEnd = new BackEnd(false, folder =>
        {
            File.WriteAllText(Path.Combine(folder, ".desktop-experiment"), "");
            Directory.CreateDirectory(Path.Combine(folder, "landario", "DravaZoIntegrationServer"));
            File.WriteAllText(Path.Combine(folder, "landario", "DravaZoIntegrationServer", "LogSettings.json"),
                new JObject { [Guid.Empty.ToString()] = new JObject { ["MaxRecords"] = 42 }, [workflow.ToString()] = new JObject { ["IsEnabled"] = false } }.ToString());
            Directory.CreateDirectory(Path.Combine(folder, "Landario", "SharedSettings"));
            File.WriteAllText(Path.Combine(folder, "Landario", "SharedSettings", "GlobalVariables.json"),
                new JArray(new JObject { ["Name"] = "ApiKey", ["StorageLocation"] = 0, ["Purpose"] = 1, ["EncryptValue"] = true }, new JObject { ["Name"] = "Empty", ["StorageLocation"] = 0 }).ToString());
            Directory.CreateDirectory(Path.Combine(folder, "Landario", "GlobalVariables"));
            // A stored value exists only for ApiKey. Empty has no value file.
            File.WriteAllText(Path.Combine(folder, "Landario", "GlobalVariables", "ApiKey.txt"), "stored");
        });
        Assert.Equal(42, (int)(await backEnd.Send(HttpMethod.Get, $"LogSetting/{Guid.Empty}")).Body["maxRecords"]!);
        Assert.False((bool)(await backEnd.Send(HttpMethod.Get, $"LogSetting/{workflow}")).Body["isEnabled"]!);
        // A workflow id with no stored entry gives 204 with no body.
        Assert.Equal(HttpStatusCode.NoContent, (await backEnd.Send(HttpMethod.Get, $"LogSetting/{Guid.NewGuid()}")).Status);

        var metadata = (JArray)(await backEnd.Send(HttpMethod.Get, "GlobalVariableSetting/Metadata")).Body;
        // ServerRole comes first, ahead of the variables from GlobalVariables.json, in file order.
        Assert.Equal(new[] { "ServerRole", "ApiKey", "Empty" }, metadata.Select(item => (string)item["name"]!));
        Assert.True((bool)metadata[0]["isReadOnly"]!);
        Assert.True((bool)metadata[1]["hasStoredValue"]! && (bool)metadata[1]["encryptValue"]! && (int)metadata[1]["purpose"]! == 1);
        Assert.False((bool)metadata[2]["hasStoredValue"]!);
        // The metadata reports that a value is stored but never includes the value itself.
        Assert.DoesNotContain("stored", metadata.ToString());
    }
}
