// Tests of the jobs the core library (parts 006 + 012, assembly DravaZoWorkflow) does for the engine and the editor.
using System.Text;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.MessageFilters;
using DravaZo.Workflow;
using DravaZo.Workflow.Anon;
using FellowOakDicom;
using IntegrationHost.Types;
using Newtonsoft.Json.Linq;
using Xunit;
using Lookups = DravaZo.LookupTables.LookupTables;

/// <summary>
/// Sets the platform once, as the programs do before they touch SharedSettings or any store: EnvironmentFunctions
/// with its data paths in a temp folder (kept when already set: the stores keep the paths they first saw).
/// Tests that use the library's singletons call Ensure() and join [Collection("Engine")].
/// </summary>
public static class EngineFixture
{
    /// <summary>
    /// The factory runs at most once per process, so every test sees the same root. If an
    /// environment instance is already installed, its ProgramDataPath is reused and nothing new is
    /// installed. Otherwise a fresh temp folder becomes the root, and a UI-less environment is
    /// installed with all three data paths under it.
    /// </summary>
    private static readonly Lazy<string> root = new Lazy<string>(() =>
    {
        // Reading ProgramDataPath before any instance is set is expected to throw. Any exception
        // here is taken to mean no instance is set yet, and the code falls through to create one.
        try { return EnvironmentFunctions.Instance.ProgramDataPath; }
        catch (Exception) { }
        // CreateTempSubdirectory appends a random suffix to the prefix, so separate test runs
        // never share a root folder.
        string path = Directory.CreateTempSubdirectory("dravazo-engine-").FullName;
        // The local and roaming data paths sit under the same root as ProgramData, so everything
        // the stores write during tests lands in one folder tree.
        EnvironmentFunctions.SetInstance(new EnvironmentFunctionsWithoutUI
        {
            ProgramDataPath = path,
            LocalApplicationDataPath = Path.Combine(path, "LocalAppData"),
            ApplicationDataPath = Path.Combine(path, "RoamingAppData")
        });
        return path;
    });

    /// <summary>The temp folder that stands for ProgramData.</summary>
    public static string Root => root.Value;

    /// <summary>
    /// Only the side effect of forcing the Lazy factory matters; the value is discarded. After the
    /// first call this is just a read of an already computed value.
    /// </summary>
    public static void Ensure() => _ = root.Value;
}

/// <summary>
/// xUnit never runs two tests of the same collection in parallel. Sharing "Engine" with the
/// integration tests keeps the library singletons (SystemSettings, the global variable store,
/// lookup tables) from being changed by two tests at once.
/// </summary>
[Collection("Engine")]
public class CoreLibraryTests
{
    /// <summary>
    /// Segments are joined with \r, the HL7 v2 segment separator, and there is no trailing \r.
    /// PID-3 holds two repeats split by ~, and PID-5 holds three components split by ^. Several
    /// tests below count on exactly this layout.
    /// </summary>
    const string Adt = "MSH|^~\\&|SEND|FAC|RECV|FAC2|20240101120000||ADT^A01|MSG0001|P|2.5.1\r" +
        "EVN|A01|20240101120000\r" +
        "PID|1||12345^^^HOSP^MR~67890^^^NHS^NH||Smith^John^Q||19800115|F|||1 Main St^^Springfield^IL^62701^USA||555-1234\r" +
        "PV1|1|I|WARD^101^A";

    /// <summary>
    /// xUnit builds a new class instance for every test, so this runs before each one, but only the
    /// first call does any work.
    /// </summary>
    public CoreLibraryTests() => EngineFixture.Ensure();

    [Fact]
    public void Hl7MessageReadsAndSetsValuesByPath()
    {
        var message = new Message(Adt, false);
        Assert.Equal("ADT^A01", message.MessageType);
        // Paths take the form segment-field.component. PID-3[2].1 picks the second repeat
        // (1-based) of field 3 and then its first component: "67890" from
        // "12345^^^HOSP^MR~67890^^^NHS^NH".
        Assert.Equal("Smith", message.GetPartText(new PathSplitter("PID-5.1")));
        Assert.Equal("67890", message.GetPartText(new PathSplitter("PID-3[2].1")));
        // Without a repeat index, GetParts returns one part per repeat of the field, here two.
        Assert.Equal(2, message.GetParts(new PathSplitter("PID-3")).Count);

        var hl7 = (HL7V2MessageType)FunctionHelpers.GetFunctionMessage(Adt, MessageTypes.HL7V2);
        hl7.SetValueAtPath("PID-5.2", "Jane");
        hl7.SetValueAtPath("PID-3[3].1", "X1");      // a third repeat
        hl7.SetValueAtPath("PV1-3.5", "Bed");        // components past the end
        hl7.SetValueAtPath("PID-18", "ACC9");        // fields past the end
        hl7.SetValueAtPath("ZZ1-2", "A^B");          // a new segment; the value is escaped
        // Expected results traced from the writes. PID-3 gains a third repeat, appended with ~.
        // PID-18 is reached by adding empty fields 14–17, which is why "555-1234" is followed by
        // "|||||ACC9". PV1-3 gets an empty fourth component before "Bed". ZZ1 is appended last
        // with an empty field 1, and its ^ is escaped to \S\ so the value stays one component.
        // RemoveEmptyEntries drops the empty piece left by a trailing \r.
        Assert.Equal(new[] { Adt.Split('\r')[0], "EVN|A01|20240101120000",
            "PID|1||12345^^^HOSP^MR~67890^^^NHS^NH~X1||Smith^Jane^Q||19800115|F|||1 Main St^^Springfield^IL^62701^USA||555-1234|||||ACC9",
            "PV1|1|I|WARD^101^A^^Bed", "ZZ1||A\\S\\B" }, hl7.Text.Split('\r', StringSplitOptions.RemoveEmptyEntries));
        // Reading the new repeat back by the same path checks that the written text parses into
        // the same structure.
        Assert.Equal("X1", hl7.GetValueAtPath("PID-3[3].1"));
        // GetValueAtPath unescapes \S\ back to ^, so a value round-trips through SetValueAtPath
        // unchanged.
        Assert.Equal("A^B", hl7.GetValueAtPath("ZZ1-2"));
    }

    // A repeat that isn't there yet lands in the repeat its path names, not one further.
    [Fact]
    public void SettingAMissingRepeatWritesTheRepeatItsPathNames()
    {
        // This message has exactly one repeat in both PID-3 and PID-5, so each write below targets
        // a repeat that does not exist yet.
        var hl7 = FunctionHelpers.GetFunctionMessage("MSH|^~\\&|S|F|R|F|20240101||ADT^A01|1|P|2.5.1\rPID|1||B55120^^^CITYHOSP^MR||Smith^John", MessageTypes.HL7V2);
        hl7.SetValueAtPath("PID-3[2].1", "NHS-0042");
        hl7.SetValueAtPath("PID-5[2].1", "Smyth");
        // Each write adds exactly one ~ and no empty repeat in between. TrimEnd ignores any
        // trailing \r the writer may add.
        Assert.EndsWith("PID|1||B55120^^^CITYHOSP^MR~NHS-0042||Smith^John~Smyth", hl7.Text.TrimEnd('\r'));
        // Parsing the written Text again shows that the new repeat lives in the serialised
        // message, not only in the in-memory object.
        Assert.Equal("NHS-0042", FunctionHelpers.GetFunctionMessage(hl7.Text, MessageTypes.HL7V2).GetValueAtPath("PID-3[2].1"));
    }

    // A CSV path that is not a column number names no column: it reads empty and writes nothing.
    [Fact]
    public void CsvPathThatIsNoNumberIsNoColumn()
    {
        // CSV paths are bracketed, zero-based column indexes. "[1]" reads the second column, as in
        // MessagesByType. A word such as "surname" names no column.
        var csv = FunctionHelpers.GetFunctionMessage("12345,Smith,John", MessageTypes.CSV);
        Assert.Equal("", csv.GetValueAtPath("surname"));
        csv.SetValueAtPath("surname", "Jones");
        // Text stays byte for byte as it was given, unquoted, which shows that the failed write
        // neither added a column nor rewrote the line.
        Assert.Equal("12345,Smith,John", csv.Text);
    }

    // A quoted field keeps its quoting in Text, doubled quotes included, with a comma or another delimiter.
    [Fact]
    public void CsvQuotedFieldsStayOneFieldInText()
    {
        // There are three fields: the second is quoted and contains doubled quotes, and the other
        // two are unquoted.
        var comma = FunctionHelpers.GetFunctionMessage("1,\"say \"\"hi\"\"\",x", MessageTypes.CSV);
        // Reading strips the outer quotes and halves each doubled quote.
        Assert.Equal("say \"hi\"", comma.GetValueAtPath("[1]"));
        // Text quotes every field, including those that were unquoted in the input, and doubles
        // the inner quotes again.
        Assert.Equal("\"1\",\"say \"\"hi\"\"\",\"x\"", comma.Text);
        // The delimiter comes from the CSV option rather than being fixed as a comma.
        var semicolon = FunctionHelpers.GetFunctionMessage("1;\"a;b\";x", MessageTypes.CSV,
            new DravaZo.Workflow.MessageTypeOptions.CSVMessageTypeOption { Delimiter = ";" });
        // A semicolon inside quotes does not split the field when semicolon is the delimiter.
        Assert.Equal("a;b", semicolon.GetValueAtPath("[1]"));
        // Written fields are quoted and joined with the configured delimiter.
        Assert.Equal("\"1\";\"a;b\";\"x\"", semicolon.Text);
    }

    [Fact]
    public void AckMessageGivesCodeAndText()
    {
        // MSA-1 supplies the acknowledgment code and MSA-3 the text.
        var rejected = new AckMessage("MSH|^~\\&|RECV|FAC2|SEND|FAC|20240101||ACK^A01|A1|P|2.5.1\rMSA|AE|MSG0001|Unknown ward", false);
        Assert.Equal(("AE", "Unknown ward"), (rejected.AcknowledgmentCode, rejected.TextMessage));
        var accepted = new AckMessage("MSH|^~\\&|RECV|FAC2|SEND|FAC|20240101||ACK^A01|A2|P|2.5.1\rMSA|AA|MSG0001", false);
        // When MSA-3 is absent, TextMessage falls back to a description of the code, so "AA"
        // becomes "Application Accept".
        Assert.Equal(("AA", "Application Accept"), (accepted.AcknowledgmentCode, accepted.TextMessage));
    }

    [Fact]
    public void FiltersAndGroupsEvaluateAgainstTheReceivedMessage()
    {
        // The filters below name their source by this receiver's Id. The receiver is added to the
        // shared SystemSettings (which creates FunctionSettings if it is null) and removed at the
        // end of the test.
        var receiver = new MLLPReceiverSetting { Name = "Filter test" };
        (SystemSettings.Instance.FunctionSettings ??= new FunctionSettings()).ReceiverSettings.Add(receiver);
        var instance = new WorkflowInstance(receiver.Id, 1);
        // The parsed message is recorded as the receiver's activity message, and the filters read
        // it through FromSetting and the inbound direction.
        instance.AddActivity(FunctionHelpers.GetFunctionMessage(Adt, MessageTypes.HL7V2), receiver.Id);
        // A local helper sets the source and conjunction on any filter and returns the same object
        // with its own type, so calls can nest.
        T On<T>(T filter, Conjunctions conjunction = Conjunctions.And) where T : MessageFilter
        {
            filter.FromSetting = receiver.Id;
            filter.FromDirection = MessageSourceDirection.inbound;
            filter.Conjunction = conjunction;
            return filter;
        }
        StringMessageFilter Name(string value, Conjunctions conjunction = Conjunctions.And) =>
            On(new StringMessageFilter { Path = "PID-5.1", Comparer = StringMessageFilterComparers.Equals, Value = value }, conjunction);
        // EvaluateConditions reads the filters in list order, so each filter's conjunction and the
        // position of each group decide the result.
        bool Evaluate(params MessageFilter[] filters) => MessageFilter.EvaluateConditions(instance, filters.ToList());

        // The lower-case value still matches, so the Equals comparer ignores case.
        Assert.True(Evaluate(Name("smith")));
        Assert.False(Evaluate(Name("Jones")));
        // The fixture's PID-7 date falls before the cutoff, so LessThan holds here and GreaterThan
        // fails on the next check.
        Assert.True(Evaluate(On(new DateMessageFilter { Path = "PID-7", Comparer = DateMessageFilterComparers.LessThan, DateValue = new DateTime(2000, 1, 1) })));
        Assert.False(Evaluate(On(new DateMessageFilter { Path = "PID-7", Comparer = DateMessageFilterComparers.GreaterThan, DateValue = new DateTime(2000, 1, 1) })));
        // Not inverts InvalidDate, so a true result means PID-7 parses as a date.
        Assert.True(Evaluate(On(new DateMessageFilter { Path = "PID-7", Comparer = DateMessageFilterComparers.InvalidDate, Not = true })));
        // ValidMessageFilter has no Path and tests the validity of the whole message.
        Assert.True(Evaluate(On(new ValidMessageFilter { Comparer = ValidMessageFilterComparers.Valid })));
        Assert.False(Evaluate(On(new ValidMessageFilter { Comparer = ValidMessageFilterComparers.Invalid })));

        // Both filters use And: true AND false gives false.
        Assert.False(Evaluate(Name("Smith"), Name("Jones")));                            // AND
        // A filter's conjunction joins it to what comes before it: false OR true gives true.
        Assert.True(Evaluate(Name("Jones"), Name("Smith", Conjunctions.Or)));           // OR
        // A FilterGroup's conjunction joins the filters before it to those after it. With Or the
        // result is false OR true, which is true; with And (next line) it is false.
        Assert.True(Evaluate(Name("Jones"), new FilterGroup { Conjunction = Conjunctions.Or }, Name("Smith")));
        Assert.False(Evaluate(Name("Jones"), new FilterGroup { Conjunction = Conjunctions.And }, Name("Smith")));
        // Removing the receiver keeps it out of SystemSettings for later tests in the collection.
        SystemSettings.Instance.FunctionSettings.ReceiverSettings.Remove(receiver);
    }

    [Fact]
    public void DefaultValidatorsFindInvalidDates()
    {
        // Passing true makes validation run, so IsValid and ValidationResults are filled.
        var good = new Message(Adt, true);
        Assert.True(good.IsValid);
        // The replacement date has month 13 and day 45, so it cannot parse and the validators flag
        // PID-7.
        var bad = new Message(Adt.Replace("|19800115|", "|19801345|"), true);
        Assert.False(bad.IsValid);
        Assert.Contains(bad.ValidationResults, r => r.Path == "PID-7");

        // The current highlighter collection's Description is used as the profile name that
        // ValidatesWithHighlighters expects.
        var profile = DravaZo.MessageHighlighters.ValidationManager.Instance.CurrentHighlightersCollection.Description;
        Assert.True(good.ValidatesWithHighlighters(profile));
        Assert.False(bad.ValidatesWithHighlighters(profile));
    }

    [Fact]
    public void LookupTableMapsValuesFromItsCsvFile()
    {
        // Lookup tables are CSV files named after the table, kept under
        // TableProgramDataPath/Landario/LookupTables.
        string folder = Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "LookupTables");
        Directory.CreateDirectory(folder);
        // The rows cover an unquoted pair, a quoted value containing a comma, and a quoted value
        // with doubled quotes, all ending in \n.
        File.WriteAllText(Path.Combine(folder, "Gender.csv"), "F,Female\nM,Male\n\"U\",\"Unknown, not stated\"\n\"Q\",\"Says \"\"hi\"\"\"\n");
        // LookupValue on a workflow instance reaches the same tables as the Lookups singleton.
        var instance = new WorkflowInstance(Guid.NewGuid(), 1);
        Assert.Equal("Female", instance.LookupValue("Gender", "F"));
        // The table name "gender" is given in lower case yet resolves to Gender.csv, and the
        // quoted value keeps its comma.
        Assert.Equal("Unknown, not stated", Lookups.Instance.GetValue("gender", "U"));
        Assert.Equal("Says \"hi\"", Lookups.Instance.GetValue("Gender", "Q"));
        Assert.Equal("X", Lookups.Instance.GetValue("Gender", "X"));    // missing: the original value by default
    }

    [Fact]
    public void GlobalVariablesKeepPlainAndEncryptedValuesInFiles()
    {
        // With File storage, each variable is kept as one Name.txt file under
        // Root/Landario/GlobalVariables.
        var store = DravaZo.GlobalVariables.GlobalVariables.Instance;
        store.AddOrEditGlobalVariableDefinition("TestServer", StorageLocations.File, false, "mllp.example");
        // This definition is stored encrypted, as the file check below shows; GetValue returns the
        // decrypted value.
        store.AddOrEditGlobalVariableDefinition("TestPassword", StorageLocations.File, false, GlobalVariablePurpose.Text, true, "s3cret", true);
        string folder = Path.Combine(EngineFixture.Root, "Landario", "GlobalVariables");
        // A plain value's file holds the value only, with no newline or other framing.
        Assert.Equal("mllp.example", File.ReadAllText(Path.Combine(folder, "TestServer.txt")));
        Assert.DoesNotContain("s3cret", File.ReadAllText(Path.Combine(folder, "TestPassword.txt")));
        Assert.Equal("s3cret", store.GetValue("TestPassword"));
        // ProcessVariables replaces each ${Name} with that global variable's value, decrypting
        // where needed.
        Assert.Equal("mllp.example/s3cret", new WorkflowInstance(Guid.NewGuid(), 1).ProcessVariables("${TestServer}/${TestPassword}"));
        // Setting a value writes it through to the variable's file straight away.
        store.SetValueIfGlobalVariable("TestServer", "other.example");
        Assert.Equal("other.example", File.ReadAllText(Path.Combine(folder, "TestServer.txt")));
    }

    [Fact]
    public void SharedSettingsRoundTripThroughTheirFiles()
    {
        // Each shared setting is a text file named after the property, under
        // Root/Landario/SharedSettings.
        string folder = Path.Combine(EngineFixture.Root, "Landario", "SharedSettings");
        SharedSettings.MaximumLogDatabaseBatchSize = 250;
        Assert.Equal(250, SharedSettings.MaximumLogDatabaseBatchSize);
        // An integer setting is written as its decimal text.
        Assert.Equal("250", File.ReadAllText(Path.Combine(folder, "MaximumLogDatabaseBatchSize.txt")));
        var updated = new DateTime(2024, 5, 6, 7, 8, 9);
        // A DateTime written here must read back equal to the second.
        SharedSettings.GlobalVaraiblesLastUpdated = updated;
        Assert.Equal(updated, SharedSettings.GlobalVaraiblesLastUpdated);
        // Another process (the URL binder) writes its error into the file; this one reads the file again.
        File.WriteAllText(Path.Combine(folder, "LastUrlBinderError.txt"), "port in use");
        // The getter reads the file again instead of returning a cached value, so a write made
        // outside this process shows up.
        Assert.Equal("port in use", SharedSettings.LastUrlBinderError);
    }

    [Fact]
    public void AnonymiserReplacesPatientDetails()
    {
        // The message is anonymised in place, then parsed again from ToString so the checks run on
        // the serialised text.
        var message = new Message(Adt, false);
        Anonymizer.Instance.Anonymize(message);
        var result = new Message(message.ToString(), false);
        // Each listed field must come out non-empty, different from its original value, and free
        // of any unreplaced ${ placeholder. The assertion message carries the path and the value
        // for diagnosis.
        foreach (var (path, original) in new[] { ("PID-3.1", "12345"), ("PID-5.1", "Smith"), ("PID-5.2", "John"), ("PID-7", "19800115"), ("PID-11.1", "1 Main St"), ("PID-13.1", "555-1234") })
        {
            string value = result.GetPartText(new PathSplitter(path));
            Assert.False(string.IsNullOrEmpty(value) || value == original || value.Contains("${"), path + " = " + value);
        }
        // The message type in MSH-9 must survive anonymisation, and MSH-8 is set to the marker
        // "DravaZoAnon".
        Assert.Equal("ADT^A01", result.GetPartText(new PathSplitter("MSH-9")));
        Assert.Equal("DravaZoAnon", result.GetPartText(new PathSplitter("MSH-8")));
    }

    [Fact]
    public void FieldsAreDescribedFromTheSchema()
    {
        var message = new Message(Adt, false);
        // GetPart returns the field together with its schema metadata: description, coded table
        // and date type.
        var sex = message.GetPart(new PathSplitter("PID-8"));
        Assert.Contains("Sex", sex.Description);
        Assert.True(sex.HasDataTable);
        // GetCurrentDataTableValue gives the table meaning of the field's current code, here "F".
        Assert.Contains("Female", sex.GetCurrentDataTableValue);
        Assert.True(message.GetPart(new PathSplitter("PID-7")).IsDate);
        Assert.Contains("Admit", message.MessageTypeDescription);
        // SetCurrentPath must come before UpdateDescriptionManager for CurrentSegmentDocumentation
        // to describe PID.
        message.SetCurrentPath(new PathSplitter("PID-8"));
        message.UpdateDescriptionManager();
        Assert.Contains("Sex", message.CurrentSegmentDocumentation);
    }

    [Fact]
    public void WorkflowFileSavesAndLoadsKeepingAnUnknownTransformerRow()
    {
        var receiver = new MLLPReceiverSetting { Name = "ADT in", Port = 22555 };
        var transformers = new TransformerSetting
        {
            Name = "Map",
            Transformers = { new CreateMappingTransformerAction { FromPath = "PID-5.1", ToPath = "PID-5.2", FromSetting = receiver.Id } }
        };
        // Settings link by Id. The sender names the transformer setting, and the receiver lists
        // the sender in Activities.
        var sender = new FileWriterSenderSetting { Name = "To file", FilePathToWrite = "/tmp/out.hl7", Transformers = transformers.Id };
        receiver.Activities.Add(sender.Id);
        // The settings are saved in list order, so WorkflowPattern index 2 is the transformer
        // setting.
        var json = JObject.Parse(WorkflowFile.WorkflowFileToJson(new WorkflowFile(new List<ISetting> { receiver, sender, transformers }, "notes")));
        // A row whose $type resolves to no loaded type, used to check that the loader keeps rather
        // than drops it.
        var unknown = new JObject { ["$type"] = "Acme.Extension.FancyAction, Acme.Extension", ["Setting"] = "kept" };
        ((JArray)json["WorkflowPattern"][2]["Transformers"]).Add(unknown);

        // The leading byte-order mark checks that the loader skips a BOM in front of the JSON.
        var loaded = WorkflowFile.GetWorkflowFile(Encoding.UTF8.GetBytes("\uFEFF" + json));
        // WorkflowId and Name come from the first setting (the receiver), and Comments from the
        // text passed to WorkflowFile.
        Assert.Equal((receiver.Id.ToString(), "ADT in", "notes"), (loaded.WorkflowId, loaded.Name, loaded.Comments));
        var loadedReceiver = Assert.IsType<MLLPReceiverSetting>(loaded.WorkflowPattern[0]);
        Assert.Equal((22555, sender.Id), (loadedReceiver.Port, loadedReceiver.Activities.Single()));
        Assert.Equal("/tmp/out.hl7", Assert.IsType<FileWriterSenderSetting>(loaded.WorkflowPattern[1]).FilePathToWrite);
        var rows = Assert.IsType<TransformerSetting>(loaded.WorkflowPattern[2]).Transformers;
        Assert.Equal("PID-5.2", Assert.IsType<CreateMappingTransformerAction>(rows[0]).ToPath);
        // The unknown row loads as a PreservedUnknownTransformerAction in its original position,
        // after the known row.
        Assert.IsType<PreservedUnknownTransformerAction>(rows[1]);

        var saved = JObject.Parse(WorkflowFile.WorkflowFileToJson(loaded));
        // Saving again writes the unknown row back exactly as it was read, property for property.
        Assert.True(JToken.DeepEquals(unknown, saved["WorkflowPattern"][2]["Transformers"][1]));
        // $type is written as the full type name followed by the assembly name DravaZoWorkflow.
        Assert.StartsWith("DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting, DravaZoWorkflow", (string)saved["WorkflowPattern"][0]["$type"]);
    }

    /// <summary>
    /// Each row gives the message type, text, path and expected value. XML paths use / and @ for
    /// attributes. The JSON index is 1-based (names[2] is the second entry). The CSV index is
    /// 0-based. Text and Binary take an empty path for the whole message, with Binary given as
    /// base64. DICOM reaches an element through Tags and its hex tag.
    /// </summary>
    public static TheoryData<MessageTypes, string, string, string> MessagesByType => new()
    {
        { MessageTypes.HL7V2, Adt, "PID-5.1", "Smith" },
        { MessageTypes.XML, "<Patient><Name given=\"John\">Smith</Name></Patient>", "Patient/Name", "Smith" },
        { MessageTypes.XML, "<Patient><Name given=\"John\">Smith</Name></Patient>", "Patient/Name/@given", "John" },
        { MessageTypes.JSON, "{\"patient\":{\"names\":[{\"family\":\"Jones\"},{\"family\":\"Smith\"}]}}", "patient/names[2]/family", "Smith" },
        { MessageTypes.CSV, "12345,Smith,John", "[1]", "Smith" },
        { MessageTypes.Text, "Smith", "", "Smith" },
        { MessageTypes.Binary, Convert.ToBase64String(new byte[] { 0, 1, 2, 3 }), "", "AAECAw==" },
        { MessageTypes.DICOM, Convert.ToBase64String(Part10File("Doe^John", "12345")), "Tags/00100020/Value", "12345" },
    };

    /// <summary>
    /// The written value contains a comma and a space, which also tests CSV quoting. Reparsing
    /// message.Text shows that the change survives serialisation for each type.
    /// </summary>
    [Theory]
    [MemberData(nameof(MessagesByType))]
    public void EachMessageTypeIsReadAndWrittenByPath(MessageTypes type, string text, string path, string expected)
    {
        var message = FunctionHelpers.GetFunctionMessage(text, type);
        Assert.Equal(expected, message.GetValueAtPath(path));
        message.SetValueAtPath(path, "New, value");
        Assert.Equal("New, value", message.GetValueAtPath(path));
        var reread = FunctionHelpers.GetFunctionMessage(message.Text, type);
        Assert.Equal("New, value", reread.GetValueAtPath(path));
        // For DICOM, the Part 10 bytes are updated as well, not only the text, so the patient ID
        // is read back with fo-dicom.
        if (reread is DicomMessage dicom)
            Assert.Equal("New, value", DicomFile.Open(new MemoryStream(dicom.DicomBytes)).Dataset.GetSingleValue<string>(DicomTag.PatientID));
    }

    /// <summary>A DICOM Part 10 file: preamble, DICM, the transfer syntax (explicit VR little endian), patient name and id.</summary>
    static byte[] Part10File(string patientName, string patientId)
    {
        // The file is built byte by byte so the DICOM row needs no file on disk.
        var bytes = new MemoryStream();
        // Each element is written in explicit VR little-endian short form: group, element, the
        // two-letter VR, a 2-byte length, then the value. BitConverter uses the host's byte order,
        // which is little-endian on the usual platforms.
        void Element(ushort group, ushort element, string vr, string value)
        {
            // Values are padded to even length, UI with NUL and others with a space. For example
            // "12345" (5 bytes) becomes "12345 " (6 bytes), and the 19-character UI becomes 20
            // bytes.
            byte[] data = Encoding.ASCII.GetBytes(value.Length % 2 == 0 ? value : value + (vr == "UI" ? "\0" : " "));
            bytes.Write(BitConverter.GetBytes(group));
            bytes.Write(BitConverter.GetBytes(element));
            bytes.Write(Encoding.ASCII.GetBytes(vr));
            bytes.Write(BitConverter.GetBytes((ushort)data.Length));
            bytes.Write(data);
        }
        // A 128-byte zero preamble followed by "DICM" marks a Part 10 file.
        bytes.Write(new byte[128]);
        bytes.Write("DICM"u8);
        Element(0x0002, 0x0010, "UI", "1.2.840.10008.1.2.1");
        Element(0x0010, 0x0010, "PN", patientName);
        Element(0x0010, 0x0020, "LO", patientId);
        return bytes.ToArray();
    }
}
