// Integration jobs run through the engine as the back end joins them (saved workflow file → WorkflowFile →
// SendReceiveManager): databases (PostgreSQL and MariaDB from .ci/databases.sh), the database message log and
// global variables, DICOM, Azure Service Bus (stubs/ServiceBusBroker), the extension bridge
// (stubs/ExtensionProvider) and the desktop editor's automatic sending.
using System.Data.Common;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageLog;
using Xunit;

namespace Tests;

/// <summary>
/// This class shares the "Engine" collection with CoreLibraryTests, so no two tests touch the
/// library singletons at the same time.
/// </summary>
[Collection("Engine")]
public class IntegrationJobsTests
{
    /// <summary>Connection strings of the servers .ci/databases.sh starts; env vars override them.</summary>
    static string ConnectionString(DataProviders provider) => provider == DataProviders.PostgreSql
        ? Environment.GetEnvironmentVariable("DRAVAZO_TEST_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=dravazo;Password=dravazo;Database=dravazo_test"
        : Environment.GetEnvironmentVariable("DRAVAZO_TEST_MARIADB") ?? "Server=127.0.0.1;Port=3306;User ID=dravazo;Password=dravazo;Database=dravazo_test";

    /// <summary>
    /// Runs one SQL batch on its own connection and returns the rows of every result set in order,
    /// with nulls read as DBNull. A batch with no result set gives an empty list. The using
    /// declarations dispose the reader, command and connection on return.
    /// </summary>
    static List<object[]> Sql(DataProviders provider, string sql)
    {
        using DbConnection connection = DatabaseSender.GetDbConnection(provider, ConnectionString(provider));
        using DbCommand command = DatabaseSender.GetDbCommand(provider);
        command.Connection = connection;
        command.CommandText = sql;
        connection.Open();
        var rows = new List<object[]>();
        using var reader = command.ExecuteReader();
        // NextResult moves across the result sets of a multi-statement batch, so rows from later
        // statements are not lost.
        do
            while (reader.Read()) { var row = new object[reader.FieldCount]; reader.GetValues(row); rows.Add(row); }
        while (reader.NextResult());
        return rows;
    }

    // The receiver polls for new rows (a query parameter leaves one out; a null binary column reads as empty), each
    // row's post-execution query marks it done; the sender inserts each row elsewhere with parameters bound to the row
    // and returns the first row.
    [Theory]
    [InlineData(DataProviders.PostgreSql)]
    [InlineData(DataProviders.MySql)]
    public void Database_receiver_polls_and_database_sender_writes(DataProviders provider)
    {
        // The table names carry the provider enum's name, so the PostgreSQL and MySQL cases never
        // share tables.
        string source = "h5src_" + provider, target = "h5dst_" + provider;
        // Dropping and recreating the tables makes a rerun start clean. The blob column type
        // differs by server, and its null values test the empty binary read. Row 50 is later
        // excluded by @max.
        Sql(provider, $"DROP TABLE IF EXISTS {source}; DROP TABLE IF EXISTS {target}; CREATE TABLE {source} (id INT, name VARCHAR(50), doc {(provider == DataProviders.PostgreSql ? "BYTEA" : "BLOB")}, done INT DEFAULT 0); " +
            $"CREATE TABLE {target} (id INT, name VARCHAR(50)); INSERT INTO {source} (id, name) VALUES (1, 'alice'), (2, 'bob'), (50, 'big')");
        Guid receiver = Flow.Id(), sender = Flow.Id();
        // The receiver polls rows with done = 0 and id under @max (the variable "10"), and CAST
        // turns that string parameter into an integer on both servers. Its post-execution query
        // binds @id to CSV column [0] of the inbound row and marks that row done, so the next poll
        // skips it. The sender binds columns [0] and [1] of the same inbound message, and
        // RETURNING supplies its response.
        var manager = Flow.Start(
            Flow.S<DatabaseReceiverSetting>(receiver, new
            {
                DataProvider = provider, ConnectionString = ConnectionString(provider), PollingInterval = "00:00:00.500", MessageType = MessageTypes.CSV,
                SqlQuery = $"SELECT id, name, doc FROM {source} WHERE done = 0 AND id < CAST(@max AS INT) ORDER BY id",
                Parameters = new[] { new { Name = "@max", Value = "10", FromDirection = MessageSourceDirection.variable } },
                ExecutePostProcessQuery = true, PostExecutionSqlQuery = $"UPDATE {source} SET done = 1 WHERE id = CAST(@id AS INT)",
                PostExecutionParameters = new[] { new { Name = "@id", Value = "[0]", FromSetting = receiver, FromDirection = MessageSourceDirection.inbound } },
                Activities = new[] { sender }
            }),
            Flow.S<DatabaseSenderSetting>(sender, new
            {
                DataProvider = provider, ConnectionString = ConnectionString(provider), MessageType = MessageTypes.SQL,
                MessageTemplate = $"INSERT INTO {target} (id, name) VALUES (CAST(@id AS INT), UPPER(@name)) RETURNING id, name",
                Parameters = new[]
                {
                    new { Name = "@id", Value = "[0]", FromSetting = receiver, FromDirection = MessageSourceDirection.inbound },
                    new { Name = "@name", Value = "[1]", FromSetting = receiver, FromDirection = MessageSourceDirection.inbound }
                }
            }));
        try
        {
            // Rows 1 and 2 qualify on the first polls, giving two logs.
            Flow.WaitLogs(receiver, 2);
            // The row is inserted after the first polls, so a later poll must pick it up.
            Sql(provider, $"INSERT INTO {source} (id, name) VALUES (3, 'cy')");
            var logs = Flow.WaitLogs(receiver, 3);
            // Responses are quoted CSV of the returned row. They are sorted because the test does
            // not depend on the order in which logs arrive.
            Assert.Equal(new[] { "\"1\",\"ALICE\"", "\"2\",\"BOB\"", "\"3\",\"CY\"" }, logs.Select(log => log.Activities[sender].ResponseMessage).OrderBy(text => text));
            // Until polls until the count reaches 3, since the post-execution update may finish
            // after the log is written.
            Assert.Equal(3, Flow.Until(() => Convert.ToInt32(Sql(provider, $"SELECT COUNT(*) FROM {source} WHERE done = 1")[0][0]), done => done == 3));
            // The target holds exactly the three rows, with names upper-cased by the sender's
            // UPPER.
            Assert.Equal("1 ALICE|2 BOB|3 CY", string.Join("|", Sql(provider, $"SELECT id, name FROM {target} ORDER BY id").Select(row => row[0] + " " + row[1])));
        }
        finally { Flow.Stop(manager); }
    }

    // The server's log setting puts the message log and the database-held global variables into PostgreSQL: a
    // timer workflow reads one global variable into its SQL parameter and sets another through a transformer.
    [Fact]
    public void Message_log_and_global_variables_live_in_the_database()
    {
        var pg = ConnectionString(DataProviders.PostgreSql);
        Flow.Init();
        // With Guid.Empty as the key, this log setting sends the message log to PostgreSQL. It is
        // cleared with null in the outer finally.
        MessageLogger.Instance.AddLogSetting(Guid.Empty, new IntegrationHost.Types.LogSetting { LogLocation = IntegrationHost.Types.LogLocations.Database, ConnectionString = pg });
        var globals = DravaZo.GlobalVariables.GlobalVariables.Instance;
        Guid receiver = Flow.Id(), sender = Flow.Id(), transformer = Flow.Id();
        try
        {
            // Database storage writes a row in GlobalVariableValues at once, as the next check
            // reads.
            globals.AddOrEditGlobalVariableDefinition("H5Greeting", IntegrationHost.Types.StorageLocations.Database, false, "hello");
            globals.AddOrEditGlobalVariableDefinition("H5Last", IntegrationHost.Types.StorageLocations.Database, false, null);
            Assert.Equal("hello", Sql(DataProviders.PostgreSql, "SELECT VariableValue FROM GlobalVariableValues WHERE VariableName = 'H5Greeting'")[0][0]);
            // The timer fires once. The sender's @g resolves ${H5Greeting} to give "hello world".
            // The transformer sets H5Last to "${H5Greeting}-set", that is "hello-set".
            var manager = Flow.Start(
                Flow.S<TimerReceiverSetting>(receiver, new { Interval = "00:00:00.100", Iterations = 1, EndAfterProcessing = true, MessageType = MessageTypes.Text, Activities = new[] { sender } }),
                Flow.S<DatabaseSenderSetting>(sender, new
                {
                    DataProvider = DataProviders.PostgreSql, ConnectionString = pg, MessageTemplate = "SELECT @g AS greeting", Transformers = transformer,
                    Parameters = new[] { new { Name = "@g", Value = "${H5Greeting} world", FromDirection = MessageSourceDirection.variable } }
                }),
                Flow.S<TransformerSetting>(transformer, new
                {
                    Transformers = new[] { Flow.T<CreateVariableTransformerAction>(new { VariableName = "H5Last", FromPath = "${H5Greeting}-set", FromDirection = MessageSourceDirection.variable }) }
                }));
            try
            {
                var log = Flow.WaitLogs(receiver).Single();
                // The single value returned by the SELECT comes back quoted, as a one-field CSV
                // line.
                Assert.Equal("\"hello world\"", log.Activities[sender].ResponseMessage);
                // Exactly one MessageLogItems row exists for this workflow's Id, written through
                // the database log setting.
                Assert.Equal(1, Convert.ToInt32(Sql(DataProviders.PostgreSql, $"SELECT COUNT(*) FROM MessageLogItems WHERE WorkflowId = '{receiver}'")[0][0]));
                Assert.Equal("hello-set", Sql(DataProviders.PostgreSql, "SELECT VariableValue FROM GlobalVariableValues WHERE VariableName = 'H5Last'")[0][0]);
            }
            finally { Flow.Stop(manager); }
        }
        finally
        {
            // The outer finally removes both variables and resets the log setting even when a
            // check fails. The inner finally stops the workflow first.
            globals.RemoveGlobalVariableDefinition("H5Greeting");
            globals.RemoveGlobalVariableDefinition("H5Last");
            MessageLogger.Instance.AddLogSetting(Guid.Empty, null);
        }
    }

    // A timer workflow's DICOM sender C-STOREs a Part 10 file to a second workflow's DICOM receiver (its
    // calling AE title accepted); the received dataset is that workflow's JSON message and its file writer
    // writes the DICOM bytes. C-ECHO answers the accepted title and an unknown title is rejected.
    [Fact]
    public void Dicom_sender_stores_to_dicom_receiver_and_file_writer_keeps_the_bytes()
    {
        // The dataset is built from DICOM JSON keyed by hex tags and includes the patient name and
        // ID the checks below expect.
        var dataset = Newtonsoft.Json.JsonConvert.DeserializeObject<FellowOakDicom.DicomDataset>(
            """{"00080016":{"vr":"UI","Value":["1.2.840.10008.5.1.4.1.1.7"]},"00080018":{"vr":"UI","Value":["2.25.4242"]},"00080060":{"vr":"CS","Value":["OT"]},"00100010":{"vr":"PN","Value":[{"Alphabetic":"Doe^Jane"}]},"00100020":{"vr":"LO","Value":["H5-77"]}}""",
            new FellowOakDicom.Serialization.JsonDicomConverter());
        var part10 = new MemoryStream();
        // Saving writes the Part 10 bytes that the sender's template carries as base64.
        new FellowOakDicom.DicomFile(dataset).Save(part10);
        int port = Flow.FreePort();
        string output = Path.Combine(Directory.CreateTempSubdirectory("htest5-dicom-").FullName, "received.dcm");
        Guid scp = Flow.Id(), writer = Flow.Id(), timer = Flow.Id(), scu = Flow.Id();
        // The receiving workflow starts first so the listener is up before the timer sends. Its
        // accepted calling titles are a comma-separated list that includes H5SCU. The file
        // writer's template "${<receiver id> inbound}" inserts the received message.
        var receiving = Flow.Start(
            Flow.S<DicomReceiverSetting>(scp, new { Port = port, OurAET = "H5SCP", AcceptedCallingAETs = "OTHER, H5SCU", MessageType = MessageTypes.DICOM, Activities = new[] { writer } }),
            Flow.S<FileWriterSenderSetting>(writer, new { FilePathToWrite = output, MessageType = MessageTypes.DICOM, MessageTemplate = "${" + scp + " inbound}" }));
        var sending = Flow.Start(
            Flow.S<TimerReceiverSetting>(timer, new { Interval = "00:00:00.100", Iterations = 1, EndAfterProcessing = true, MessageType = MessageTypes.Text, Activities = new[] { scu } }),
            Flow.S<DicomSenderSetting>(scu, new { RemoteHost = "127.0.0.1", RemotePort = port, OurAET = "H5SCU", RemoteAET = "H5SCP", MessageType = MessageTypes.DICOM, MessageTemplate = Convert.ToBase64String(part10.ToArray()) }));
        try
        {
            // The timer's log records the C-STORE response, which must report success.
            Assert.Contains("Success", Flow.WaitLogs(timer).Single().Activities[scu].ResponseMessage);
            // The receiver's source message is JSON with top-level PatientID and PatientName plus
            // a Tags object keyed by hex tag.
            var received = Newtonsoft.Json.Linq.JObject.Parse(Flow.WaitLogs(scp).Single().SourceMessage);
            Assert.Equal("H5-77", (string)received["PatientID"]);
            Assert.Equal("Doe^Jane", (string)received["PatientName"]);
            // A single-valued element's Value is read as a plain string.
            Assert.Equal("2.25.4242", (string)received["Tags"]["00080018"]["Value"]);
            // The file writer saved the DICOM bytes, not the JSON, so the file opens as a Part 10
            // file.
            var written = FellowOakDicom.DicomFile.Open(new MemoryStream(File.ReadAllBytes(output)));
            Assert.Equal("H5-77", written.Dataset.GetSingleValue<string>(FellowOakDicom.DicomTag.PatientID));

            // Sends a C-ECHO with the given calling title. It returns the response status, or the
            // inner error message when the association fails and SendAsync().Wait() throws an
            // AggregateException.
            string Echo(string callingAe)
            {
                var echo = new FellowOakDicom.Network.DicomCEchoRequest();
                string status = null;
                echo.OnResponseReceived = (_, response) => status = response.Status.ToString();
                var client = FellowOakDicom.Network.Client.DicomClientFactory.Create("127.0.0.1", port, false, callingAe, "H5SCP");
                client.AddRequestAsync(echo).Wait();
                try { client.SendAsync().Wait(); } catch (AggregateException e) { return e.InnerException.Message; }
                return status;
            }
            // The lower-case title is accepted, so calling titles are matched without regard to
            // case.
            Assert.Contains("Success", Echo("h5scu"));
            // A title not in the accepted list is refused, and the failure message contains
            // "rejected".
            Assert.Contains("rejected", Echo("STRANGER"));
        }
        finally { Flow.Stop(sending); Flow.Stop(receiving); }
    }

    /// <summary>Starts a stand-in from the test's folder and waits for its ready line.</summary>
    static System.Diagnostics.Process StartStub(string assembly, params string[] args)
    {
        // DOTNET_HOST_PATH names the dotnet host when it is set, and "dotnet" on PATH is used
        // otherwise. Input is redirected to send "stop" and output to read the ready line.
        var start = new System.Diagnostics.ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        var process = System.Diagnostics.Process.Start(start);
        // Blocks until the process writes its first line, which must contain READY before the test
        // goes on.
        Assert.Contains("READY", process.StandardOutput.ReadLine());
        return process;
    }

    static void StopStub(System.Diagnostics.Process process)
    {
        // A "stop" line asks the process to end. If it has not exited after 10 seconds, it is
        // killed.
        process.StandardInput.WriteLine("stop");
        if (!process.WaitForExit(10000)) process.Kill();
        process.Dispose();
    }

    // A timer workflow sends to a queue and to a topic through the stand-in broker; one receiver takes the
    // queue (PeekLock), another the topic's subscription (ReceiveAndDelete); message and application
    // properties become variables.
    [Fact]
    public void Service_bus_sender_reaches_queue_and_topic_receivers()
    {
        int port = Flow.FreePort();
        // The arguments are the port, a queue name and a topic subscription path, which are the
        // entities the settings below use.
        var broker = StartStub("ServiceBusBroker", port.ToString(), "h5orders", "h5events/Subscriptions/audit");
        string connection = $"Endpoint=sb://localhost:{port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;UseDevelopmentEmulator=true";
        Guid timer = Flow.Id(), toQueue = Flow.Id(), toTopic = Flow.Id(), fromQueue = Flow.Id(), fromTopic = Flow.Id();
        // Both receivers start before the sending workflow so the messages find listeners. The
        // queue sender adds a subject, a message ID built per instance, a correlation ID and one
        // application property.
        var managers = new[]
        {
            Flow.Start(Flow.S<AzureServiceBusReceiverSetting>(fromQueue, new { ConnectionString = connection, EntityName = "h5orders", MessageType = MessageTypes.Text, ExpectedApplicationProperties = new[] { "Ward-No" } })),
            Flow.Start(Flow.S<AzureServiceBusReceiverSetting>(fromTopic, new { ConnectionString = connection, TargetType = AzureServiceBusReceiveTargetType.TopicSubscription, EntityName = "h5events", SubscriptionName = "audit", ReceiveMode = AzureServiceBusReceiveMode.ReceiveAndDelete, MessageType = MessageTypes.Text })),
            Flow.Start(
                Flow.S<TimerReceiverSetting>(timer, new { Interval = "00:00:00.100", Iterations = 1, EndAfterProcessing = true, MessageType = MessageTypes.Text, Activities = new[] { toQueue, toTopic } }),
                Flow.S<AzureServiceBusSenderSetting>(toQueue, new
                {
                    ConnectionString = connection, EntityName = "h5orders", MessageType = MessageTypes.Text, MessageTemplate = "order for ward 7", Subject = "admit", MessageId = "m-${WorkflowInstanceId}", CorrelationId = "c-1",
                    ApplicationProperties = new[] { new { Name = "Ward-No", Value = "7B", FromDirection = MessageSourceDirection.variable } }
                }),
                Flow.S<AzureServiceBusSenderSetting>(toTopic, new { ConnectionString = connection, TargetType = AzureServiceBusSendTargetType.Topic, EntityName = "h5events", MessageType = MessageTypes.Text, MessageTemplate = "event for audit" }))
        };
        try
        {
            // The topic sender's response records the send.
            Assert.Contains("Sent", Flow.WaitLogs(timer).Single().Activities[toTopic].ResponseMessage);
            var queued = Flow.WaitLogs(fromQueue).Single();
            Assert.Equal(LogItemStatus.Completed, queued.Status);
            Assert.Equal("order for ward 7", queued.SourceMessage);
            // Variable names are compared without case so the checks do not depend on how the
            // names are cased.
            var variables = queued.Variables.ToDictionary(variable => variable.Name, variable => variable.Value, StringComparer.OrdinalIgnoreCase);
            Assert.Equal("admit", variables["ServiceBusSubject"]);
            Assert.Equal("c-1", variables["ServiceBusCorrelationId"]);
            Assert.StartsWith("m-", variables["ServiceBusMessageId"]);
            // The application property "Ward-No" becomes ServiceBusApp plus its name with the
            // hyphen turned into an underscore.
            Assert.Equal("7B", variables["ServiceBusAppWard_No"]);
            Assert.Equal("event for audit", Flow.WaitLogs(fromTopic).Single().SourceMessage);
        }
        finally
        {
            // All managers stop before the broker process, so the receivers are not left polling a
            // closed port.
            foreach (var manager in managers) Flow.Stop(manager);
            StopStub(broker);
        }
    }

    // The extension bridge reads the provider's manifest (in a folder the host trusts: under $HOME, not /tmp),
    // starts the stand-in provider and runs its custom transformer (40 + 2 into a variable) and its custom
    // activity (upper-cases its message into its response with a bound prefix, result into a variable).
    [Fact]
    public void Custom_activity_and_transformer_run_in_the_extension_provider()
    {
        Flow.Init();
        // The folder sits under the user profile, per the test's note that the host trusts
        // extension folders under $HOME but not /tmp.
        string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dravazo-tests", "htest5-extension");
        string bundle = Path.Combine(home, "provider"), manifests = Path.Combine(home, "data", "Landario", "IntegrationSoup", "ExtensionProviders");
        Directory.CreateDirectory(bundle);
        Directory.CreateDirectory(manifests);
        // The provider's files are copied from the test output; overwriting lets reruns reuse the
        // folder.
        foreach (var file in new[] { "ExtensionProvider", "ExtensionProvider.dll", "ExtensionProvider.runtimeconfig.json", "ExtensionProvider.deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(bundle, file), true);
        // The manifest's ExecutablePath is rewritten to the copied executable before the manifest
        // is placed where the bridge looks for manifests.
        var manifest = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stub.extension-provider.json")));
        manifest["ExecutablePath"] = Path.Combine(bundle, "ExtensionProvider");
        File.WriteAllText(Path.Combine(manifests, "stub.extension-provider.json"), manifest.ToString());
        // The cast relies on EngineFixture having installed EnvironmentFunctionsWithoutUI.
        // ProgramDataPath is pointed at home/data so the bridge finds the manifest, and it is
        // restored in the finally.
        var environment = (EnvironmentFunctionsWithoutUI)EnvironmentFunctions.Instance;
        string programData = environment.ProgramDataPath;
        environment.ProgramDataPath = Path.Combine(home, "data");
        Guid timer = Flow.Id(), activity = Flow.Id(), transformer = Flow.Id();
        // Activity parameters carry fixed values, while transformer inputs are read from
        // variables.
        object Parameter(string name, string value) => new { ParameterName = name, Value = value };
        object Input(string name, string value) => new { ParameterName = name, FromPath = value, FromDirection = MessageSourceDirection.variable };
        // The transformer runs before the activity and sets Sum to 40 + 2. The activity's prefix
        // "${Sum}: " then resolves to "42: ", and its upper-cased message follows.
        var manager = Flow.Start(
            Flow.S<TimerReceiverSetting>(timer, new { Interval = "00:00:00.100", Iterations = 1, EndAfterProcessing = true, MessageType = MessageTypes.Text, Activities = new[] { activity } }),
            Flow.S<DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting>(activity, new
            {
                CustomActivityTypeName = "ExtensionProvider.TextCaseActivity", CustomActivityName = "Change Text Case", Transformers = transformer,
                MessageType = MessageTypes.Text, MessageTemplate = "hello extension", ResponseMessageType = MessageTypes.Text, ResponseMessageTemplate = "hello response",
                OutMessage = new { MessageType = 0, DefaultMessageType = 13 },
                Parameters = new Dictionary<string, object> { ["Mode"] = Parameter("Mode", "Upper"), ["Prefix"] = Parameter("Prefix", "${Sum}: "), ["ResultVariable"] = Parameter("ResultVariable", "CaseResult") }
            }),
            Flow.S<TransformerSetting>(transformer, new
            {
                Transformers = new[]
                {
                    Flow.T<CustomTransformerAction>(new
                    {
                        CustomTransformerTypeName = "ExtensionProvider.CalculateTransformer", CustomTransformerName = "Calculate",
                        Parameters = new Dictionary<string, object> { ["Left"] = Input("Left", "40"), ["Right"] = Input("Right", "2"), ["Operation"] = Input("Operation", "Add"), ["ResultVariable"] = Input("ResultVariable", "Sum") }
                    })
                }
            }));
        try
        {
            var log = Flow.WaitLogs(timer).Single();
            // A failure reports the activity's error message as the assertion text.
            Assert.True(log.Status == LogItemStatus.Completed, log.Activities[activity].ErrorMessage);
            Assert.Equal("42: HELLO EXTENSION", log.Activities[activity].ResponseMessage);
            var variables = log.Variables.ToDictionary(variable => variable.Name, variable => variable.Value, StringComparer.OrdinalIgnoreCase);
            Assert.Equal("42", variables["Sum"]);
            Assert.Equal("42: HELLO EXTENSION", variables["CaseResult"]);
            // TextCaseCount is set by the provider's activity, so it appears only when the
            // extension itself ran.
            Assert.Equal("1", variables["TextCaseCount"]);
        }
        finally
        {
            Flow.Stop(manager);
            environment.ProgramDataPath = programData;
        }
    }

    /// <summary>Starts the desktop editor's automatic sending with its behaviour, auto-send and source settings
    /// (loaded as a workflow file holds them and registered where the editor keeps them); returns the ACKs it loads.</summary>
    static (SendReceiveManager Manager, System.Collections.Concurrent.ConcurrentQueue<string> Acks) StartEditor(DocumentManager document, params Newtonsoft.Json.Linq.JObject[] settings)
    {
        // The settings are loaded as a workflow file would hold them, then each one is registered
        // in the FunctionSettings list matching the interfaces it implements, where the editor
        // looks them up.
        var file = Flow.Load(settings);
        var functionSettings = SystemSettings.Instance.FunctionSettings;
        foreach (var setting in file.WorkflowPattern)
        {
            if (setting is IEditorSendingBehaviourSetting editor) functionSettings.EditorSendingBehaviourSettings.Add(editor);
            if (setting is IAutomaticSendSetting automatic) functionSettings.AutomaticSenderSettings.Add(automatic);
            if (setting is ISourceProviderSetting source) functionSettings.SourceProviderSettings.Add(source);
        }
        // ACK texts arrive through MessageReceived and go into a ConcurrentQueue so that a handler
        // on another thread can add to it safely.
        var manager = new SendReceiveManager();
        var acks = new System.Collections.Concurrent.ConcurrentQueue<string>();
        manager.MessageReceived += (_, ack) => acks.Enqueue(ack.Text);
        // Single requires exactly one editor behaviour among the settings and throws otherwise.
        manager.StartSendingAutomatically(file.WorkflowPattern.OfType<IEditorSendingBehaviourSetting>().Single(), document);
        return (manager, acks);
    }

    // The editor's MLLP behaviour sends the current tab's messages in a loop and resends one message, loading the
    // ACKs; its HTTP behaviour sends the messages of the files a directory scan finds and stops after the last.
    [Fact]
    public void Editor_sends_automatically_from_current_tab_and_directory_scan()
    {
        // The control ID is replaced so each message can be told apart. Split index 9 of an MSH
        // line is MSH-10, the control ID.
        string Hl7(string id) => Flow.Hl7.Replace("MSG0001", id);
        int port = Flow.FreePort();
        Guid target = Flow.Id();
        // The far receiver answers every message with an AA acknowledgment, which the editor
        // loads.
        var far = Flow.Start(Flow.S<MLLPReceiverSetting>(target, new { Server = "127.0.0.1", Port = port, MessageType = MessageTypes.HL7V2, ReturnApplicationAccept = true }));
        var tab = new DocumentManager();
        string tabFile = Path.Combine(Directory.CreateTempSubdirectory("htest5-tab-").FullName, "tab.hl7");
        // The tab file holds two messages separated by \r\n.
        File.WriteAllText(tabFile, Hl7("TAB1") + "\r\n" + Hl7("TAB2"));
        tab.Load(tabFile, false);
        var received = new List<string>();
        // Waits for the given number of logs, drops those without a source message, orders the
        // rest by instance and takes each one's control ID.
        List<string> Received(Guid workflow, int count) => Flow.WaitLogs(workflow, count).Where(log => log.SourceMessage != null).OrderBy(log => log.Instance).Select(log => log.SourceMessage.Split('|')[9]).ToList();
        (SendReceiveManager Manager, System.Collections.Concurrent.ConcurrentQueue<string> Acks) Mllp(bool resend)
        {
            // MoveNext steps through the tab's messages, while MoveStatic resends the same one.
            // InfinateLoop keeps sending until StopSendingAutomatically is called.
            Guid editor = Flow.Id(), automatic = Flow.Id(), source = Flow.Id();
            return StartEditor(tab,
                Flow.S<DravaZo.Functions.Settings.EditorSendingBehaviours.HL7V2MLLPEditorSendingBehaviourSetting>(editor, new
                {
                    Server = "127.0.0.1", Port = port, MessageType = MessageTypes.HL7V2, LoadApplicationAccept = true, AutomaticSendSettings = automatic, SourceProviderSettings = source
                }),
                Flow.S<AutomaticSendSetting>(automatic, new { Delay = "00:00:00.050", MoveNext = !resend, MoveStatic = resend, InfinateLoop = true }),
                Flow.S<DravaZo.Functions.Settings.SourceProviders.CurrentTabSourceProviderSetting>(source, new { StartLocation = DravaZo.Functions.Settings.SourceProviders.StartLocation.FirstItem, ReverseOrder = true }));
        }
        try
        {
            var loop = Mllp(false);
            // Sending stops after at least five arrivals, and the first four must alternate
            // between the two tab messages.
            var order = Flow.Until(() => Received(target, 4), ids => ids.Count >= 5);
            loop.Manager.StopSendingAutomatically();
            Assert.Equal(new[] { "TAB1", "TAB2", "TAB1", "TAB2" }, order.Take(4));
            Assert.Contains("MSA|AA|TAB2", string.Join("\n", loop.Acks));
            // The next run waits until this loop has really stopped, so the two runs' sends never
            // mix.
            Flow.Until(() => loop.Manager.IsSendingAutomatically, sending => !sending);

            int before = Flow.Logs(target).Count;
            var resend = Mllp(true);
            // Only logs after the earlier count belong to the resend run. All three must carry the
            // same control ID.
            var again = Flow.Until(() => Received(target, before + 3), ids => ids.Count >= before + 3).Skip(before).Take(3);
            resend.Manager.StopSendingAutomatically();
            Assert.All(again, id => Assert.Equal(again.First(), id));

            // The HTTP endpoint answers with an ACK built from the request: the first line with
            // the message type swapped for ACK, followed by MSA|AA and the request's control ID.
            using var endpoint = new Endpoint(body => body.Replace("ADT^A01", "ACK").Split('\r')[0] + "\rMSA|AA|" + body.Split('|')[9]);
            string folder = Directory.CreateTempSubdirectory("htest5-scan-").FullName;
            // a.hl7 holds two messages and b.hl7 holds one, so the request order below reflects
            // file order, then message order within a file.
            File.WriteAllText(Path.Combine(folder, "a.hl7"), Hl7("DIR1") + "\r\n" + Hl7("DIR2"));
            File.WriteAllText(Path.Combine(folder, "b.hl7"), Hl7("DIR3"));
            Guid http = Flow.Id(), once = Flow.Id(), scan = Flow.Id();
            var scanning = StartEditor(new DocumentManager(),
                Flow.S<DravaZo.Functions.Settings.EditorSendingBehaviours.HttpEditorSetting>(http, new
                {
                    Server = endpoint.Url, Method = DravaZo.Functions.Settings.Senders.HttpMethods.POST, ContentType = "text/plain", MessageType = MessageTypes.HL7V2, LoadResult = true,
                    AutomaticSendSettings = once, SourceProviderSettings = scan
                }),
                Flow.S<AutomaticSendSetting>(once, new { Delay = "00:00:00", MoveNext = true }),
                Flow.S<DravaZo.Functions.Settings.SourceProviders.DirectoryScanSourceProviderSetting>(scan, new { DirectoryPath = folder, DirectoryFilter = "*.hl7", MessageType = MessageTypes.HL7V2, EndAfterProcessing = true }));
            // EndAfterProcessing makes the scan stop by itself after the last file, so Until
            // returns false once sending ends.
            Assert.False(Flow.Until(() => scanning.Manager.IsSendingAutomatically, sending => !sending));
            Assert.Equal(new[] { "DIR1", "DIR2", "DIR3" }, endpoint.Requests.Select(request => request.Body.Split('|')[9]));
            // LoadResult loads each response, so one ACK per sent message reaches the queue.
            Assert.Equal(3, scanning.Acks.Count(ack => ack.Contains("MSA|AA|DIR")));
        }
        finally { Flow.Stop(far); }
    }
}
