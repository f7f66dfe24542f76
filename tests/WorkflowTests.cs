// Workflow jobs run through the engine as the back end runs them: settings written as a saved workflow file,
// loaded through WorkflowFile, registered and started with SendReceiveManager.StartReceiving, on loopback.
using System.Net;
using System.Net.Sockets;
using System.Text;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.MessageFilters;
using DravaZo.MessageLog;
using DravaZo.Workflow;
using Newtonsoft.Json.Linq;
using Xunit;
using Receivers = DravaZo.Functions.Settings.Receivers;
using Senders = DravaZo.Functions.Settings.Senders;

// Tests share the engine's singletons and the machine's shared settings: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Small builders shared by the workflow and transformer tests.</summary>
internal static class Flow
{
    public const string Hl7 = "MSH|^~\\&|SND|FAC|RCV|FAC|20240101120000||ADT^A01|MSG0001|P|2.5.1\rPID|1||12345^^^H||Smith^John||19800101|M\r";
    static readonly object Gate = new();
    static bool ready;

    /// <summary>The engine's singletons (platform from EngineFixture, function settings), set up once as the back end's start sets them.</summary>
    public static void Init()
    {
        lock (Gate)
        {
            if (ready) return;
            EngineFixture.Ensure();
            SystemSettings.Instance.FunctionSettings ??= new FunctionSettings { ApplicationName = "WorkflowTests" };
            ready = true;
        }
    }

    public static Guid Id() => Guid.NewGuid();

    /// <summary>One setting as a workflow file holds it: its $type and its properties.</summary>
    public static JObject S<T>(Guid id, object properties) where T : ISetting
    {
        var setting = new JObject { ["$type"] = typeof(T).FullName + ", DravaZoWorkflow", ["Id"] = id, ["Name"] = typeof(T).Name };
        setting.Merge(JObject.FromObject(properties));
        return setting;
    }

    /// <summary>A transformer row or other nested object with its $type.</summary>
    public static JObject T<T>(object properties)
    {
        var row = new JObject { ["$type"] = typeof(T).FullName + ", DravaZoWorkflow" };
        row.Merge(JObject.FromObject(properties));
        return row;
    }

    /// <summary>A filter setting with one string criterion on a message path (inbound message of the setting).</summary>
    public static JObject Filter(Guid id, Guid setting, string path, StringMessageFilterComparers comparer, string value, bool not = false) =>
        S<FilterSetting>(id, new
        {
            Filters = new[] { T<StringMessageFilter>(new { Path = path, FromSetting = setting, FromDirection = MessageSourceDirection.inbound, Comparer = comparer, Value = value, Not = not }) }
        });

    /// <summary>Writes the workflow file text, loads it back through WorkflowFile and registers its settings as the host does.</summary>
    public static WorkflowFile Load(params JObject[] settings)
    {
        Init();
        var text = new JObject { ["Name"] = "Test workflow", ["WorkflowPattern"] = new JArray(settings) }.ToString();
        var file = WorkflowFile.GetWorkflowFile(Encoding.UTF8.GetBytes(text));
        var functionSettings = SystemSettings.Instance.FunctionSettings;
        foreach (var setting in file.WorkflowPattern)
        {
            switch (setting)
            {
                case IReceiverSetting receiver: functionSettings.ReceiverSettings.Add(receiver); break;
                case IFilterSetting filter: functionSettings.FilterSettings.Add(filter); break;
                case ITransformerSetting transformer: functionSettings.TransformerSettings.Add(transformer); break;
            }
            if (setting is ISenderSetting sender) functionSettings.SenderSettings.Add(sender);
            if (setting is IActivitySetting activity) functionSettings.ActivitySettings.Add(activity);
        }
        return file;
    }

    /// <summary>Loads the workflow and starts its receiver as the host starts a workflow.</summary>
    public static SendReceiveManager Start(params JObject[] settings)
    {
        var file = Load(settings);
        var manager = new SendReceiveManager { IsHosted = true };
        foreach (var setting in file.WorkflowPattern)
            manager.DictionaryOfSettings[setting.Id] = setting;
        manager.RaiseError += (_, text) => Errors.Add(text);
        manager.StartReceiving(file.WorkflowPattern.OfType<IReceiverSetting>().Single());
        // Nothing is sent before the receiver is prepared: a connection that reaches an HTTP listener's socket
        // while the listener is still starting is never served.
        Until(() => manager.hasWorkflowStarted || !manager.IsReceiving, ready => ready);
        return manager;
    }

    public static readonly List<string> Errors = new();

    public static void Stop(SendReceiveManager manager)
    {
        manager.StopReceiving();
        for (int i = 0; i < 200 && manager.IsReceiving; i++) Thread.Sleep(25);
    }

    /// <summary>The text without white space (JSON and XML messages write their text indented).</summary>
    public static string Plain(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s+", "");

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The workflow's log records as the back end's log readers read them, newest first.</summary>
    public static List<LogItem> Logs(Guid workflowId) =>
        MessageLogger.Instance.GetLogs(workflowId, 0, 100, default, default, false, false, false, true, true).LogItems.ToList();

    /// <summary>Waits until the workflow has logged this many finished records.</summary>
    public static List<LogItem> WaitLogs(Guid workflowId, int count = 1, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        List<LogItem> logs;
        while ((logs = Logs(workflowId)).Count(item => item.Status != LogItemStatus.Processing) < count && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        return logs;
    }

    public static T Until<T>(Func<T> read, Func<T, bool> done, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        T value = read();
        while (!done(value) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
            value = read();
        }
        return value;
    }

    /// <summary>Sends one MLLP frame and reads the framed reply.</summary>
    public static string MllpSend(int port, string message)
    {
        using var client = new TcpClient();
        for (int i = 0; ; i++)
        {
            try { client.Connect(IPAddress.Loopback, port); break; }
            catch (SocketException) when (i < 100) { Thread.Sleep(50); }
        }
        var stream = client.GetStream();
        stream.ReadTimeout = 20000;
        stream.Write(Encoding.UTF8.GetBytes("\u000b" + message + "\u001c\r"));
        var reply = new MemoryStream();
        int b;
        while ((b = stream.ReadByte()) >= 0 && b != 0x1c)
            if (b != 0x0b) reply.WriteByte((byte)b);
        return Encoding.UTF8.GetString(reply.ToArray());
    }
}

/// <summary>A small local HTTP endpoint (the far side of the HTTP and SOAP senders): records each request and answers it.</summary>
internal sealed class Endpoint : IDisposable
{
    readonly HttpListener listener = new();
    public readonly System.Collections.Concurrent.ConcurrentQueue<(string Method, string Url, System.Collections.Specialized.NameValueCollection Headers, string Body, string User)> Requests = new();
    public readonly string Url;

    public Endpoint(Func<string, string> reply, bool basicAuth = false)
    {
        Url = $"http://127.0.0.1:{Flow.FreePort()}/far/";
        listener.Prefixes.Add(Url);
        if (basicAuth) listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var identity = context.User?.Identity as HttpListenerBasicIdentity;
                Requests.Enqueue((context.Request.HttpMethod, context.Request.RawUrl, context.Request.Headers, body, identity == null ? null : identity.Name + ":" + identity.Password));
                var bytes = Encoding.UTF8.GetBytes(reply(body));
                context.Response.ContentType = "text/xml";
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}

[Collection("Engine")]
public class WorkflowTests
{
    public WorkflowTests() => Flow.Init();

    // MLLP receiver answers with an ACK; its activity is an MLLP sender (keeping its connection open for the next
    // message) whose reply, the ACK of a second MLLP workflow, becomes the activity's response in the log.
    [Fact]
    public void Mllp_receiver_acks_and_mllp_sender_reads_the_ack()
    {
        int inPort = Flow.FreePort(), outPort = Flow.FreePort();
        Guid receiver = Flow.Id(), sender = Flow.Id(), downstream = Flow.Id();
        var far = Flow.Start(Flow.S<Receivers.MLLPReceiverSetting>(downstream,
            new { Server = "127.0.0.1", Port = outPort, MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true }));
        var near = Flow.Start(
            Flow.S<Receivers.MLLPReceiverSetting>(receiver,
                new { Server = "127.0.0.1", Port = inPort, MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true, Activities = new[] { sender } }),
            Flow.S<Senders.MLLPSenderSetting>(sender,
                new { Server = "127.0.0.1", Port = outPort, MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver + " inbound}", KeepConnectionOpen = true }));
        try
        {
            string wide = "MSG" + new string('\u20ac', 25); // three bytes a character: some fall across the sender's reads
            Assert.Contains("MSA|AA|" + wide, Flow.MllpSend(inPort, Flow.Hl7.Replace("MSG0001", wide)));
            var ack = Flow.MllpSend(inPort, Flow.Hl7);
            Assert.Contains("MSA|AA|MSG0001", ack);
            var logs = Flow.WaitLogs(receiver, 2);
            Assert.Contains("MSA|AA|" + wide, logs[1].Activities[sender].ResponseMessage);
            var log = logs.First();
            Assert.Equal(LogItemStatus.Completed, log.Status);
            Assert.Contains("PID|1||12345", log.SourceMessage);
            Assert.Contains("MSA|AA", log.ResponseMessage);
            Assert.Contains("MSA|AA|MSG0001", log.Activities[sender].ResponseMessage);
            Assert.Contains("ADT^A01|MSG0001|", Flow.WaitLogs(downstream, 2).First().SourceMessage);
        }
        finally { Flow.Stop(near); Flow.Stop(far); }
    }

    // A receiver filter that rejects the message answers AR; a failing activity makes the answer AE.
    [Fact]
    public void Mllp_receiver_answers_AR_when_filtered_and_AE_on_error()
    {
        int port = Flow.FreePort(), closedPort = Flow.FreePort();
        Guid receiver = Flow.Id(), filter = Flow.Id(), sender = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.MLLPReceiverSetting>(receiver,
                new { Server = "127.0.0.1", Port = port, MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true, Filters = filter, Activities = new[] { sender } }),
            Flow.Filter(filter, receiver, "MSH-9.2", StringMessageFilterComparers.Equals, "A01"),
            Flow.S<Senders.MLLPSenderSetting>(sender,
                new { Server = "127.0.0.1", Port = closedPort, MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver + " inbound}" }));
        try
        {
            Assert.Contains("MSA|AR|MSG0001", Flow.MllpSend(port, Flow.Hl7.Replace("ADT^A01", "ADT^A04")));
            Assert.Contains("MSA|AE|MSG0001", Flow.MllpSend(port, Flow.Hl7));
            var logs = Flow.WaitLogs(receiver, 2);
            Assert.Contains(logs, log => log.Status == LogItemStatus.Errored && log.Activities[sender].ErrorMessage != null);
        }
        finally { Flow.Stop(manager); }
    }

    // With the response upon arrival the ACK goes back first and the activities run afterwards on the activity queue.
    [Fact]
    public void Mllp_receiver_acks_upon_arrival_then_runs_activities()
    {
        int port = Flow.FreePort();
        Guid receiver = Flow.Id(), code = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.MLLPReceiverSetting>(receiver, new
            {
                Server = "127.0.0.1", Port = port, MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true,
                ReponsePriority = ReturnResponsePriority.UponArrival, Activities = new[] { code }
            }),
            Flow.S<Senders.CodeSenderSetting>(code, new { MessageType = MessageTypes.Text, MessageTemplate = "slow", Code = "System.Threading.Thread.Sleep(3000); return \"\";" }));
        try
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Assert.Contains("MSA|AA|MSG0001", Flow.MllpSend(port, Flow.Hl7));
            Assert.True(watch.ElapsedMilliseconds < 2500, "the ACK did not wait for the activity");
            var log = Flow.Until(() => Flow.Logs(receiver).FirstOrDefault(), item => item?.Activities.GetValueOrDefault(code)?.Status == LogItemStatus.Completed);
            Assert.Equal(("slow", LogItemStatus.Completed), (log.Activities[code].SourceMessage, log.Status));
        }
        finally { Flow.Stop(manager); }
    }

    // The HTTP receiver (its own listener, basic auth: a wrong password is refused) hands the body, method, query
    // parameters and URL sections to the workflow; the HTTP sender POSTs with a header and basic auth, and GETs, and
    // the receiver returns the GET's response.
    [Fact]
    public void Http_receiver_and_http_sender_post_and_get()
    {
        using var far = new Endpoint(body => "<reply>" + body + "</reply>", basicAuth: true);
        int port = Flow.FreePort();
        Guid receiver = Flow.Id(), post = Flow.Id(), get = Flow.Id();
        var parameters = new JObject { ["patient"] = Flow.T<DravaZo.Dialogs.VariableCreator>(new { VariableName = "patient", SampleVariableValue = "x" }) };
        var sections = new[] { Flow.T<DravaZo.Dialogs.VariableCreator>(new { VariableName = "Ward" }) };
        var manager = Flow.Start(
            Flow.S<Receivers.HttpReceiverSetting>(receiver, new
            {
                Port = port, ServiceName = "in", MessageType = MessageTypes.JSON, ExtractParameters = true, QueryStringParameters = parameters, ExtractUrlSections = true, UrlSections = sections,
                Authentication = true, AuthenticationUserName = "in", AuthenticationPassword = "pw",
                ReturnCustomResponse = false, ReturnResponseFromActivity = true, ReturnResponseFromActivityId = get, Activities = new[] { post, get }
            }),
            Flow.S<Senders.HttpSenderSetting>(post, new
            {
                Server = far.Url + "post", Method = Senders.HttpMethods.POST, ContentType = "application/json", MessageType = MessageTypes.Text,
                MessageTemplate = "${" + receiver + " inbound}", Authentication = true, AuthenticationMode = Senders.HttpAuthenticationModes.Basic,
                UserName = "user", Password = "secret", TimeoutSeconds = 10,
                Headers = new[] { new { Name = "X-Patient", Value = "${patient}", FromDirection = MessageSourceDirection.variable } }
            }),
            Flow.S<Senders.HttpSenderSetting>(get, new
            {
                Server = far.Url + "get?id=${patient}&m=${HttpMethod}&w=${Ward}", Method = Senders.HttpMethods.GET, MessageType = MessageTypes.Text,
                MessageTemplate = "", Authentication = true, AuthenticationMode = Senders.HttpAuthenticationModes.Basic,
                UserName = "user", Password = "secret", TimeoutSeconds = 10
            }));
        try
        {
            using var client = new HttpClient();
            var status = Flow.Until(() =>
            {
                try { return client.PostAsync($"http://127.0.0.1:{port}/in/", new StringContent("{}")).Result.StatusCode; }
                catch (AggregateException) { return HttpStatusCode.OK; }
            }, code => code != HttpStatusCode.OK);
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("in:wrong")));
            Assert.Equal(HttpStatusCode.Unauthorized, client.PostAsync($"http://127.0.0.1:{port}/in/", new StringContent("{}")).Result.StatusCode);
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("in:pw")));
            var answer = client.PostAsync($"http://127.0.0.1:{port}/in/W7?patient=P42", new StringContent("{\"a\":1}")).Result.Content.ReadAsStringAsync().Result;
            Assert.True(answer != null, string.Join("\n", Flow.Errors));
            Assert.Equal("<reply></reply>", answer);
            var requests = far.Requests.Where(r => r.User != null).ToList();
            Assert.Equal(("POST", "/far/post", "{\"a\":1}", "user:secret", "P42"), (requests[0].Method, requests[0].Url, Flow.Plain(requests[0].Body), requests[0].User, requests[0].Headers["X-Patient"]));
            Assert.Equal(("GET", "/far/get?id=P42&m=POST&w=W7"), (requests[1].Method, requests[1].Url));
            var log = Flow.WaitLogs(receiver).First();
            Assert.Equal("<reply>{\"a\":1}</reply>", Flow.Plain(log.Activities[post].ResponseMessage));
        }
        finally { Flow.Stop(manager); }
    }

    // A timer starts the workflow twice; a code sender runs C# over the workflow instance and a SOAP sender posts
    // an envelope (with the code's variable) to a local endpoint, whose reply becomes the activity's response.
    [Fact]
    public void Timer_drives_code_sender_and_soap_sender()
    {
        const string reply = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><PingResponse>ok</PingResponse></s:Body></s:Envelope>";
        using var far = new Endpoint(_ => reply);
        Guid timer = Flow.Id(), code = Flow.Id(), soap = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.TimerReceiverSetting>(timer, new { Interval = "00:00:00.2", Iterations = 2, EndAfterProcessing = true, Activities = new[] { code, soap } }),
            Flow.S<Senders.CodeSenderSetting>(code, new
            {
                MessageType = MessageTypes.Text, MessageTemplate = "hello",
                Code = "workflowInstance.SetVariable(\"Stamp\", activityInstance.Message.Text.ToUpper() + workflowInstance.GetVariable(\"WORKFLOWINSTANCEID\")); return \"\";"
            }),
            Flow.S<Senders.WebServiceSenderSetting>(soap, new
            {
                Server = far.Url + "soap", Action = "urn:Ping", MessageType = MessageTypes.XML, TimeoutSeconds = 10,
                MessageTemplate = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><Ping>${Stamp}</Ping></s:Body></s:Envelope>"
            }));
        try
        {
            var logs = Flow.WaitLogs(timer, 2);
            Assert.True(logs.Count == 2, string.Join("\n", Flow.Errors));
            Assert.All(logs, log => Assert.Equal(LogItemStatus.Completed, log.Status));
            Assert.Contains("<PingResponse>ok</PingResponse>", logs[0].Activities[soap].ResponseMessage);
            var requests = far.Requests.ToList();
            Assert.Equal(new[] { "HELLO1", "HELLO2" }, requests.Select(r => System.Xml.Linq.XElement.Parse(r.Body).Value));
            Assert.Equal("\"urn:Ping\"", requests[0].Headers["SOAPAction"]);
            Assert.False(Flow.Until(() => manager.IsReceiving, running => !running), "the timer stops after its iterations");
        }
        finally { Flow.Stop(manager); }
    }

    // A directory scan reads each CSV line (header skipped) as a message and moves or deletes the file when done;
    // the file writer writes the lines under its own CSV header and rolls the file over after two records.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Directory_scan_feeds_file_writer(bool move)
    {
        var root = Directory.CreateTempSubdirectory("htest4-dir-").FullName;
        string input = Path.Combine(root, "in"), done = Path.Combine(root, "done"), output = Path.Combine(root, "out");
        Directory.CreateDirectory(input);
        File.WriteAllText(Path.Combine(input, "a.csv"), "id,name\n1,Ann\n2,Bob\n3,Cid\n");
        Guid receiver = Flow.Id(), writer = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.DirectoryScanReceiverSetting>(receiver, new
            {
                DirectoryPath = input, DirectoryFilter = "*.csv", SearchForNewFiles = true, MessageType = MessageTypes.CSV,
                MessageTypeOptions = Flow.T<DravaZo.Workflow.MessageTypeOptions.CSVMessageTypeOption>(new { HasHeader = true }),
                MoveIntoDirectoryOnComplete = move, DirectoryToMoveInto = done, DeleteFileOnComplete = !move, Activities = new[] { writer }
            }),
            Flow.S<Senders.FileWriterSenderSetting>(writer, new
            {
                FilePathToWrite = Path.Combine(output, "out.csv"), MoveIntoDirectoryOnComplete = true, DirectoryToMoveInto = Path.Combine(output, "full"),
                MaxRecordsPerFile = 2, MessageType = MessageTypes.CSV, MessageTemplate = "${" + receiver + " inbound}",
                MessageTypeOptions = Flow.T<DravaZo.Workflow.MessageTypeOptions.CSVMessageTypeOption>(new { Header = "id,name" })
            }));
        try
        {
            Assert.True(Flow.WaitLogs(receiver, 3).Count == 3, string.Join("\n", Flow.Errors));
            Assert.True(Flow.Until(() => !File.Exists(Path.Combine(input, "a.csv")), gone => gone));
            Assert.Equal(move, File.Exists(Path.Combine(done, "a.csv")));
            Assert.Equal("id,name\n1,Ann\n2,Bob\n", File.ReadAllText(Path.Combine(output, "full", "out.csv")).ReplaceLineEndings("\n"));
            Assert.Equal("id,name\n3,Cid\n", File.ReadAllText(Path.Combine(output, "out.csv")).ReplaceLineEndings("\n"));
        }
        finally { Flow.Stop(manager); }
    }

    // A message that fails in its activity rolls the directory scan back: the file goes to the error directory.
    [Fact]
    public void Directory_scan_moves_the_file_of_an_errored_message()
    {
        var root = Directory.CreateTempSubdirectory("htest4-err-").FullName;
        string input = Path.Combine(root, "in"), errors = Path.Combine(root, "errors");
        Directory.CreateDirectory(Path.Combine(root, "out.txt"));
        Directory.CreateDirectory(input);
        File.WriteAllText(Path.Combine(input, "b.txt"), "line\n");
        Guid receiver = Flow.Id(), writer = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.DirectoryScanReceiverSetting>(receiver, new
            {
                DirectoryPath = input, DirectoryFilter = "*.txt", MessageType = MessageTypes.Text, DeleteFileOnComplete = true,
                ErrorAction = ErrorActions.MoveToDirectory, DirectoryToMoveIntoOnError = errors, Activities = new[] { writer }
            }),
            Flow.S<Senders.FileWriterSenderSetting>(writer, new
            {
                FilePathToWrite = Path.Combine(root, "out.txt"), MessageType = MessageTypes.Text, MessageTemplate = "${" + receiver + " inbound}"
            }));
        try
        {
            Assert.True(Flow.Until(() => File.Exists(Path.Combine(errors, "b.txt")), moved => moved), string.Join("\n", Flow.Errors));
            Assert.Equal(LogItemStatus.Errored, Flow.WaitLogs(receiver).First().Status);
        }
        finally { Flow.Stop(manager); }
    }

    // An empty file is moved under its own name: the earlier file's archived copy stays and the scan goes on.
    [Fact]
    public void Directory_scan_moves_an_empty_file_under_its_own_name()
    {
        var root = Directory.CreateTempSubdirectory("htest4-empty-").FullName;
        string input = Path.Combine(root, "in"), done = Path.Combine(root, "done");
        Directory.CreateDirectory(input);
        Guid receiver = Flow.Id();
        var manager = Flow.Start(Flow.S<Receivers.DirectoryScanReceiverSetting>(receiver, new
        {
            DirectoryPath = input, DirectoryFilter = "*.txt", MessageType = MessageTypes.Text, MoveIntoDirectoryOnComplete = true, DirectoryToMoveInto = done
        }));
        try
        {
            foreach (var (name, text) in new[] { ("a1.txt", "first\n"), ("a2.txt", ""), ("a3.txt", "third\n") })
            {
                File.WriteAllText(Path.Combine(input, name), text);
                Assert.True(Flow.Until(() => File.Exists(Path.Combine(done, name)), moved => moved), name + "\n" + string.Join("\n", Flow.Errors));
            }
            Assert.Equal("first\n", File.ReadAllText(Path.Combine(done, "a1.txt")));
            Assert.Equal(2, Flow.WaitLogs(receiver, 2).Count);
        }
        finally { Flow.Stop(manager); }
    }

    // An activity that marks its workflow instance errored makes the message's log record Errored.
    [Fact]
    public void Errored_activity_logs_its_message_errored()
    {
        Guid timer = Flow.Id(), code = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.TimerReceiverSetting>(timer, new { Interval = "00:00:00.1", Iterations = 1, EndAfterProcessing = true, Activities = new[] { code } }),
            Flow.S<Senders.CodeSenderSetting>(code, new { MessageType = MessageTypes.Text, MessageTemplate = "x", Code = "((DravaZo.WorkflowInstance)workflowInstance).Errored(\"no ward\"); return \"\";" }));
        try { Assert.Equal((LogItemStatus.Errored, "no ward"), (Flow.WaitLogs(timer).Single().Status, Flow.Logs(timer).Single().ErrorMessage)); }
        finally { Flow.Stop(manager); }
    }

    // Code that fails after an await fails its activity: the message's log record is Errored with the code's error.
    [Fact]
    public void Code_that_fails_after_an_await_logs_its_message_errored()
    {
        Guid timer = Flow.Id(), code = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.TimerReceiverSetting>(timer, new { Interval = "00:00:00.1", Iterations = 1, EndAfterProcessing = true, Activities = new[] { code } }),
            Flow.S<Senders.CodeSenderSetting>(code, new { MessageType = MessageTypes.Text, MessageTemplate = "x", Code = "await System.Threading.Tasks.Task.Delay(200); throw new System.Exception(\"no ward\");" }));
        try
        {
            Assert.Equal(LogItemStatus.Errored, Flow.WaitLogs(timer).Single().Status);
            Assert.Contains("no ward", Flow.Logs(timer).Single().ErrorMessage);
        }
        finally { Flow.Stop(manager); }
    }

    // Activity filters: the first activity runs only for female patients, the second (its filter runs its own
    // transformer row first) only for A01 events. A filtered activity is logged as filtered; when every activity
    // filters the message the ACK is AR.
    [Fact]
    public void Activity_filters_skip_activities()
    {
        int port = Flow.FreePort();
        Guid receiver = Flow.Id(), first = Flow.Id(), second = Flow.Id(), firstFilter = Flow.Id(), secondFilter = Flow.Id();
        var eventFilter = Flow.S<FilterSetting>(secondFilter, new
        {
            Transformers = new[] { Flow.T<CreateVariableTransformerAction>(new { VariableName = "Evt", FromPath = "${Binding:MSH-9.2}", FromDirection = MessageSourceDirection.variable }) },
            Filters = new[] { Flow.T<StringMessageFilter>(new { Path = "${Evt}", Comparer = StringMessageFilterComparers.Equals, Value = "A01" }) }
        });
        var manager = Flow.Start(
            Flow.S<Receivers.MLLPReceiverSetting>(receiver,
                new { Server = "127.0.0.1", Port = port, MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true, Activities = new[] { first, second } }),
            Flow.S<Senders.CodeSenderSetting>(first, new { MessageType = MessageTypes.Text, MessageTemplate = "one", Filters = firstFilter, Code = "return \"\";" }),
            Flow.S<Senders.CodeSenderSetting>(second, new { MessageType = MessageTypes.Text, MessageTemplate = "two", Filters = secondFilter, Code = "return \"\";" }),
            Flow.Filter(firstFilter, receiver, "PID-8", StringMessageFilterComparers.Equals, "F"),
            eventFilter);
        try
        {
            Assert.Contains("MSA|AA", Flow.MllpSend(port, Flow.Hl7));
            Assert.Contains("MSA|AR", Flow.MllpSend(port, Flow.Hl7.Replace("ADT^A01", "ADT^A04")));
            var logs = Flow.WaitLogs(receiver, 2);
            Assert.Equal((LogItemStatus.Filtered, LogItemStatus.Completed), (logs[1].Activities[first].Status, logs[1].Activities[second].Status));
            Assert.Equal("two", logs[1].Activities[second].SourceMessage);
            Assert.Equal(LogItemStatus.Filtered, logs[0].Activities[second].Status);
        }
        finally { Flow.Stop(manager); }
    }

    // The message log in memory read back as the back end's log readers read it: newest first, paged, by status,
    // with or without activities and variables.
    [Fact]
    public void Message_log_read_back()
    {
        int port = Flow.FreePort(), closedPort = Flow.FreePort();
        Guid receiver = Flow.Id(), sender = Flow.Id(), filter = Flow.Id(), rows = Flow.Id();
        var manager = Flow.Start(
            Flow.S<Receivers.MLLPReceiverSetting>(receiver,
                new { Server = "127.0.0.1", Port = port, MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true, VariableTransformers = rows, Activities = new[] { sender } }),
            Flow.S<TransformerSetting>(rows, new { Transformers = new[] { Flow.T<CreateVariableTransformerAction>(new { VariableName = "Id", FromPath = "MSH-10", FromSetting = receiver, FromDirection = MessageSourceDirection.inbound }) } }),
            Flow.S<Senders.MLLPSenderSetting>(sender,
                new { Server = "127.0.0.1", Port = closedPort, MessageType = MessageTypes.HL7V2, MessageTemplate = "${" + receiver + " inbound}", Filters = filter }),
            Flow.Filter(filter, receiver, "MSH-10", StringMessageFilterComparers.Equals, "ERR"));
        try
        {
            foreach (var id in new[] { "M1", "M2", "ERR" })
                Flow.MllpSend(port, Flow.Hl7.Replace("MSG0001", id));
            Flow.WaitLogs(receiver, 3);
            var all = MessageLogger.Instance.GetLogs(receiver, 0, 10, default, default, false, false, false, true, true);
            Assert.Equal(3, all.ServerCount);
            Assert.Equal(new[] { "ERR", "M2", "M1" }, all.LogItems.Select(item => item.Variables.Single(v => v.Name == "ID").Value));
            Assert.Equal(LogItemStatus.Filtered, all.LogItems.Last().Activities[sender].Status);
            var page = MessageLogger.Instance.GetLogs(receiver, 1, 1, default, default, false, false, false, false, false).LogItems.Single();
            Assert.True(page.Variables == null && page.Activities.Count == 0 && page.SourceMessage.Contains("ADT^A01|M2|"));
            var errored = MessageLogger.Instance.GetLogs(receiver, 0, 10, default, default, true, false, false, false, true).LogItems.Single();
            Assert.Contains("MSA|AE|ERR", errored.ResponseMessage);
            Assert.NotNull(errored.Activities[sender].ErrorMessage);
            // An activity's error stops the receiving workflow (SendReceiveManager.RunReceiverLoop) and is raised to the host.
            Assert.False(Flow.Until(() => manager.IsReceiving, running => !running));
        }
        finally { Flow.Stop(manager); }
    }
}
