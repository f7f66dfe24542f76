// Transformer rows, variables and bindings run through the engine: an HTTP receiver R (with its variable rows)
// hands the message to a code activity A (message template and its own rows); what A sent is read back from the
// message log.
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.MessageFilters;
using Newtonsoft.Json.Linq;
using Xunit;
using Receivers = DravaZo.Functions.Settings.Receivers;
using Senders = DravaZo.Functions.Settings.Senders;

namespace Tests;

/// <summary>
/// Each test starts a full engine. Lookup tables, global variables and the notification hook are
/// process-wide singletons, and tests in one collection do not run in parallel.
/// </summary>
[Collection("Engine")]
public class TransformerTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets fresh ids for R and A.
    /// </summary>
    readonly Guid R = Guid.NewGuid(), A = Guid.NewGuid();

    public TransformerTests() => Flow.Init();

    /// <summary>
    /// Wraps the rows in a TransformerSetting under the given id. Senders refer to it through
    /// Transformers, and receivers through VariableTransformers.
    /// </summary>
    static JObject Rows(Guid id, params JObject[] rows) => Flow.S<TransformerSetting>(id, new { Transformers = rows });

    static JObject With(JObject row, object extra)
    {
        // The extra properties are merged into the row, and a null extra leaves the row unchanged.
        if (extra != null) row.Merge(JObject.FromObject(extra));
        return row;
    }

    /// <summary>Set variable from a path of R's message (extra: formatting).</summary>
    JObject Set(string name, string path, object extra = null) => With(Flow.T<CreateVariableTransformerAction>(
        new { VariableName = name, FromPath = path, FromSetting = R, FromDirection = MessageSourceDirection.inbound }), extra);

    /// <summary>Set variable from text with variables.</summary>
    static JObject SetText(string name, string text, object extra = null) => With(Flow.T<CreateVariableTransformerAction>(
        new { VariableName = name, FromPath = text, FromDirection = MessageSourceDirection.variable }), extra);

    /// <summary>
    /// Copies from a path in R's inbound message to a path in A's outbound message. toType names
    /// the path syntax used for the target.
    /// </summary>
    JObject Map(string from, string to, MessageTypes toType) => Flow.T<CreateMappingTransformerAction>(new
    {
        FromPath = from, FromSetting = R, FromDirection = MessageSourceDirection.inbound, ToPath = to, ToSetting = A, ToDirection = MessageSourceDirection.outbound, ToType = toType
    });

    /// <summary>
    /// Opens a block that runs only when the string at the path in R's inbound message equals the
    /// value.
    /// </summary>
    JObject If(string path, string value) => Flow.T<BeginConditionalTransformerAction>(new
    {
        Filters = new[] { Flow.T<StringMessageFilter>(new { Path = path, FromSetting = R, FromDirection = MessageSourceDirection.inbound, Comparer = StringMessageFilterComparers.Equals, Value = value }) }
    });

    static JObject EndIf() => Flow.T<EndConditionalTransformerAction>(new { });

    /// <summary>
    /// The text is expanded with variables and appended as a new line to A's outbound message.
    /// </summary>
    JObject AppendLine(string text) => Flow.T<AppendLineTransformerAction>(new { FromPath = text, FromDirection = MessageSourceDirection.variable, ToSetting = A, ToDirection = MessageSourceDirection.outbound });

    /// <summary>
    /// Runs one message through R → (the activities before) → A and returns what A sent, as the message log holds it.
    /// </summary>
    string Run(MessageTypes type, string message, string template, JObject[] rows, JObject[] receiverRows = null, MessageTypes? sinkType = null, params JObject[] before)
    {
        int port = Flow.FreePort();
        // Without receiver rows the receiver's VariableTransformers id is Guid.Empty, and no row
        // set is added for it.
        Guid rowsId = Guid.NewGuid(), receiverRowsId = receiverRows == null ? Guid.Empty : Guid.NewGuid();
        var settings = new List<JObject>
        {
            Flow.S<Receivers.HttpReceiverSetting>(R, new
            {
                Port = port, ServiceName = "t", MessageType = type, VariableTransformers = receiverRowsId,
                Activities = before.Select(activity => (Guid)activity["Id"]).Append(A)
            }),
            Flow.S<Senders.CodeSenderSetting>(A, new { MessageType = sinkType ?? type, MessageTemplate = template, Transformers = rowsId, Code = "return \"\";" }),
            Rows(rowsId, rows)
        };
        if (receiverRows != null) settings.Add(Rows(receiverRowsId, receiverRows));
        var manager = Flow.Start(settings.Concat(before).ToArray());
        try
        {
            using var client = new HttpClient();
            // Posting is retried until the receiver answers with success. AggregateException from
            // .Result means the port is not listening yet.
            Flow.Until(() =>
            {
                try { return client.PostAsync($"http://127.0.0.1:{port}/t/", new StringContent(message)).Result.IsSuccessStatusCode; }
                catch (AggregateException) { return false; }
            }, sent => sent);
            var log = Flow.WaitLogs(R).FirstOrDefault();
            // If A never ran, the assertion message shows the log's error and the engine's
            // collected errors.
            Assert.True(log?.Activities.ContainsKey(A) == true, log?.ErrorMessage + string.Join("\n", Flow.Errors));
            // SourceMessage is the text A sent, as the log records it.
            return log.Activities[A].SourceMessage;
        }
        finally { Flow.Stop(manager); }
    }

    // Mapping from R's message into A's: HL7 paths (and a repeat), XML paths (xpath: and attributes), JSON paths
    // (array items, newtonsoft: JSONPath), CSV positions.
    [Theory]
    [InlineData(MessageTypes.HL7V2, Flow.Hl7, "MSH|^~\\&|A|B|C|D|20240101||ORU^R01|2|P|2.5.1\rPID|1\r", "PID-5.2", "PID-5.1", MessageTypes.HL7V2Path, "PID|1||||John")]
    [InlineData(MessageTypes.XML, "<a><b>1</b><c>x</c></a>", "<out><v/></out>", "a/c", "out/v", MessageTypes.XPath, "<v>x</v>")]
    [InlineData(MessageTypes.JSON, "{\"p\":{\"n\":\"Ann\"}}", "{\"name\":\"\"}", "p/n", "name", MessageTypes.JSONPath, "\"name\":\"Ann\"")]
    [InlineData(MessageTypes.CSV, "1,Ann,X", "a,b", "[1]", "[0]", MessageTypes.CSVPath, "Ann,b")]
    [InlineData(MessageTypes.XML, "<a><c id=\"7\">x</c></a>", "<out v=\"\"/>", "xpath:/a/c/@id", "out/@v", MessageTypes.XPath, "<outv=\"7\"/>")]
    [InlineData(MessageTypes.JSON, "{\"items\":[{\"n\":\"a\"},{\"n\":\"b\"}]}", "{\"name\":\"\"}", "items[2]/n", "name", MessageTypes.JSONPath, "\"name\":\"b\"")]
    [InlineData(MessageTypes.JSON, "{\"p\":{\"n\":\"Ann\"}}", "{\"name\":\"\"}", "newtonsoft:$.p.n", "name", MessageTypes.JSONPath, "\"name\":\"Ann\"")]
    [InlineData(MessageTypes.HL7V2, Flow.Hl7 + "OBX|1|NM|HR~PULSE||72\r", "MSH|^~\\&|A|B|C|D|20240101||ORU^R01|2|P|2.5.1\rOBX|1\r", "OBX-3[2]", "OBX-3", MessageTypes.HL7V2Path, "OBX|1||PULSE")]
    public void Mapping_by_message_type(MessageTypes type, string message, string template, string from, string to, MessageTypes toType, string expected) =>
        Assert.Contains(expected, Flow.Plain(Run(type, message, template, new[] { Map(from, to, toType) })));

    // Variables set with formatting (case, date format, truncation, lookup), used with ${...} formatters, system
    // variables, a global variable, a lookup table and a data table.
    [Fact]
    public void Variables_with_formatting_system_and_global_variables_lookup_and_data_tables()
    {
        // A lookup table, a file-stored global variable and a data table are set up before the
        // run, because the template reads all three.
        DravaZo.LookupTables.LookupTables.Instance.AddLookupTable("SexNames", new Dictionary<string, string> { ["M"] = "Male", ["F"] = "Female" });
        DravaZo.GlobalVariables.GlobalVariables.Instance.AddOrEditGlobalVariableDefinition("Facility", IntegrationHost.Types.StorageLocations.File, true, "North");
        var tables = Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "DataTables");
        Directory.CreateDirectory(tables);
        File.WriteAllText(Path.Combine(tables, "Wards.csv"), "Code,Name\nW1,East\nW2,West\n");
        // Given and Raw are set by the receiver's rows; the others are set by A's own rows. Short
        // truncates SMITH to SMI. Replace(SM,sm) gives smITH, and Padding(7) fills it to 00smITH.
        // Remove(IT) leaves SMH. Truncate(2) turns John into Jo. The two COUNTER(100) calls yield
        // 100 and then 101.
        var sent = Run(MessageTypes.HL7V2, Flow.Hl7, "${Family}|${Born}|${Short}|${Sex}|${Family:LowerCase}|${WORKFLOWINSTANCEID}|${Facility}|${DATATABLE:Wards.Name}|${DATATABLE:Wards>.Name}|${Given:Truncate(2)}|${Raw:Lookup(SexNames)}|${CURRENTDATETIME:yyyy}|${UUID}|${Family:Replace(SM,sm):Padding(7)}|${Family:Remove(IT)}|${Family:HL7Encode:Base64Encode}|${RAND(4,4)}|${COUNTER(100)},${COUNTER(100)}", new[]
        {
            Set("Family", "PID-5.1", new { TextFormat = TextFormats.UpperCase }),
            Set("Born", "PID-7", new { Format = "yyyy-MM-dd" }),
            SetText("Short", "${Family}", new { Truncation = Truncation.Truncate, TruncationLength = 3 }),
            Set("Sex", "PID-8", new { Lookup = "SexNames" })
        }, new[] { Set("Given", "PID-5.2"), Set("Raw", "PID-8") }, MessageTypes.Text);
        // The DATATABLE forms yield East, the first row's Name, and West with the > form.
        // HL7Encode and Base64Encode apply left to right. UUID is 36 characters, and RAND(4,4) can
        // only be 4.
        Assert.Matches(@"^SMITH\|1980-01-01\|SMI\|Male\|smith\|\d+\|North\|East\|West\|Jo\|Male\|" + DateTime.Now.Year + @"\|[0-9a-f-]{36}\|00smITH\|SMH\|U01JVEg=\|4\|100,101$", sent);
    }

    // Append line to HL7 and text messages; conditional blocks; comment, notification and code rows.
    [Fact]
    public void Append_line_conditions_comment_notification_and_code()
    {
        var notices = new List<string>();
        var host = DravaZo.Notifications.NotificationsManager.Instance.CreateNotificationMethod;
        // The notification hook is swapped so notification rows add their text to a list. It is
        // put back after the second run.
        DravaZo.Notifications.NotificationsManager.Instance.CreateNotificationMethod = (text, _, _, _) => notices.Add(text);
        // The template copies R's inbound message as it is. The appended segment uses Sex from the
        // receiver rows, giving ZZZ|1|M.
        var hl7 = Run(MessageTypes.HL7V2, Flow.Hl7, "${" + R + " inbound}", new[] { AppendLine("ZZZ|1|${Sex}") }, new[] { Set("Sex", "PID-8") });
        Assert.EndsWith("ZZZ|1|M", hl7.TrimEnd('\r', '\n'));
        // Only the If block whose value matches PID-8 (M) runs, so Sex is male. The code row then
        // stores its upper-case form as Coded, which gives MALE.
        var text = Run(MessageTypes.HL7V2, Flow.Hl7, "start", new[]
        {
            If("PID-8", "M"), SetText("Sex", "male"), EndIf(),
            If("PID-8", "F"), SetText("Sex", "female"), EndIf(),
            Flow.T<CommentTransformerAction>(new { Comment = "nothing happens here" }),
            Flow.T<NotificationTransformerAction>(new { FromPath = "Seen ${Sex}", FromDirection = MessageSourceDirection.variable }),
            Flow.T<CodeTransformerAction>(new { Code = "workflowInstance.SetVariable(\"Coded\", workflowInstance.GetVariable(\"Sex\").ToUpper()); return \"\";" }),
            AppendLine("${Sex} ${Coded}")
        }, sinkType: MessageTypes.Text);
        DravaZo.Notifications.NotificationsManager.Instance.CreateNotificationMethod = host;
        Assert.Equal("start\nmale MALE", text.ReplaceLineEndings("\n").TrimEnd());
        Assert.Contains("Seen male", notices);
    }

    // For each OBX segment (and each JSON array item) the rows between For each and Next run once.
    [Fact]
    public void For_each_and_next()
    {
        // Two OBX segments mean the loop body runs twice. ForEachIterator counts from 1, and
        // Binding[R] resolves OBX-3 and OBX-5 in the current segment.
        const string message = Flow.Hl7 + "OBX|1|NM|HR||72\rOBX|2|NM|BP||120\r";
        var sent = Run(MessageTypes.HL7V2, message, "values", new[]
        {
            Flow.T<ForEachTransformerAction>(new { FromPath = "OBX", FromSetting = R, FromDirection = MessageSourceDirection.inbound, FromType = MessageTypes.HL7V2 }),
            AppendLine("${ForEachIterator}:${Binding[" + R + "]:OBX-3}=${Binding[" + R + "]:OBX-5}"),
            Flow.T<NextTransformerAction>(new { })
        }, sinkType: MessageTypes.Text);
        Assert.Equal("values\n1:HR=72\n2:BP=120", sent.ReplaceLineEndings("\n").TrimEnd());
        // Over a JSON array, items[1]/n refers to the current item on each pass, so a and then b
        // are appended.
        var json = Run(MessageTypes.JSON, "{\"items\":[{\"n\":\"a\"},{\"n\":\"b\"}]}", "list", new[]
        {
            Flow.T<ForEachTransformerAction>(new { FromPath = "items", FromSetting = R, FromDirection = MessageSourceDirection.inbound, FromType = MessageTypes.JSON }),
            AppendLine("${Binding[" + R + "]:items[1]/n}"),
            Flow.T<NextTransformerAction>(new { })
        }, sinkType: MessageTypes.Text);
        Assert.Equal("list\na\nb", json.ReplaceLineEndings("\n").TrimEnd());
    }

    // Binding expressions: the receiver's message by default, with a role, with a formatter, and a sender's response.
    [Fact]
    public void Binding_expressions()
    {
        Guid first = Guid.NewGuid();
        // This sender runs before A. Its response template takes MSH-10 from the receiver's
        // message, the default binding, so its MSA-2 becomes MSG0001.
        var responder = Flow.S<Senders.CodeSenderSetting>(first, new
        {
            MessageType = MessageTypes.Text, MessageTemplate = "x", UseResponse = true, ResponseMessageType = MessageTypes.HL7V2,
            ResponseMessageTemplate = "MSH|^~\\&|||||||ACK|9|P|2.5.1\rMSA|AA|${Binding:MSH-10}\r", Code = "return \"\";"
        });
        // The first field reads the receiver's message, and the second uses a role and an
        // upper-case formatter. The last two read the responder's response and the "x" it sent.
        var sent = Run(MessageTypes.HL7V2, Flow.Hl7,
            "${Binding:PID-3.1}|${Binding[" + R + "][received]:PID-5.2:UpperCase}|${Binding[" + first + "]:MSA-2}|${Binding[" + first + "][sent]:[0]}",
            Array.Empty<JObject>(), null, MessageTypes.Text, responder);
        Assert.Equal("12345|JOHN|MSG0001|x", sent);
    }
}
