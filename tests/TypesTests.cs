// Tests of the jobs the types library (part 001) does for the server, the engine and the designer.
using System.Text;
using IntegrationHost.Types;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>
/// Each fact exercises one static helper of the types library directly, with no engine, files or
/// network, so the tests share no state and can run in any order.
/// </summary>
public class TypesTests
{
    /// <summary>
    /// The six trailing pipes after 2.5 open fields 13 to 18, so text appended to this constant
    /// lands in MSH-18, the character-set field the encoding test reads.
    /// </summary>
    const string Msh = "MSH|^~\\&|APP|FAC|APP2|FAC2|20240101||ADT^A01|1|P|2.5||||||";

    [Fact]
    public void Hl7BatchRebuildKeepsEnvelopeAndRecountsLeftOutMessages()
    {
        // The second item's third flag is true, and that item is absent from the output; the first
        // and third items keep their segments.
        var text = Hl7BatchEnvelope.BuildSaveText(new[]
        {
            new Hl7BatchSaveItem("BHS|^~\\&\rMSH|1", true, false),
            new Hl7BatchSaveItem("MSH|2", true, true),
            new Hl7BatchSaveItem("MSH|3\rBTS|3", true, false),
        });
        // BTS|3 becomes BTS|2 because two messages remain, and each kept item ends in CR LF while
        // its own segments keep their bare CR separators.
        Assert.Equal("BHS|^~\\&\rMSH|1\r\nMSH|3\rBTS|2\r\n", text);
    }

    [Fact]
    public void Hl7EncodingFollowsMsh18AndFallsBackToUtf8()
    {
        // Registers the code-page provider so that legacy code pages such as 28591 can be looked
        // up by number.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // MSH-18 declares 8859/1 and ë fits that set, so the result keeps code page 28591 and ë is
        // written as the single byte 0xEB.
        var latin = Hl7FileEncoding.Encode(Msh + "8859/1\rPID|||Zoë", 0, false);
        Assert.Equal(28591, latin.CodePage);
        Assert.Equal(0xEB, latin.Bytes[^1]);
        // The euro sign has no ISO-8859-1 byte, so the encoder falls back to UTF-8.
        var wide = Hl7FileEncoding.Encode(Msh + "8859/1\rPID|||€", 0, false);
        Assert.Equal(Hl7FileEncoding.Utf8CodePage, wide.CodePage);
        Assert.True(wide.DeclarationChanged);
        // The fallback also rewrites MSH-18 to UNICODE UTF-8, which keeps the declaration
        // consistent with the bytes.
        Assert.Equal(Msh + "UNICODE UTF-8\rPID|||€", Encoding.UTF8.GetString(wide.Bytes));
    }

    [Fact]
    public void ExportAnalysisFindsStoredPasswords()
    {
        var id = Guid.NewGuid();
        // Builds an export holding one HTTP sender setting whose Password is the given text.
        string Export(string password) => new JObject
        {
            ["WorkflowPattern"] = new JArray(new JObject
            {
                ["$type"] = "DravaZo.Functions.Settings.Senders.HttpSenderSetting, DravaZoWorkflow",
                ["Id"] = id.ToString(),
                ["Password"] = password
            })
        }.ToString();
        var literal = WorkflowExportCredentialAnalyzer.Analyze(Export("hunter2"));
        Assert.True(literal.ContainsStoredCredentials);
        // A plain literal is reported with the activity's Id, the field name and
        // LiteralCredential.
        Assert.Equal((id, "Password", WorkflowExportCredentialReason.LiteralCredential),
            (literal.StoredCredentials[0].ActivityId, literal.StoredCredentials[0].Field, literal.StoredCredentials[0].Reason));
        // A literal prefix before a ${...} reference still counts as stored, with its own reason.
        Assert.Equal(WorkflowExportCredentialReason.LiteralCombinedWithReference,
            WorkflowExportCredentialAnalyzer.Analyze(Export("x${Pwd}")).StoredCredentials.Single().Reason);
        // An empty password is not reported.
        Assert.False(WorkflowExportCredentialAnalyzer.Analyze(Export("")).ContainsStoredCredentials);
        // Text that is not JSON lands in UncheckedContent as UnreadablePayload, not in an
        // exception.
        Assert.Equal(WorkflowExportCredentialReason.UnreadablePayload,
            WorkflowExportCredentialAnalyzer.Analyze("{ not json").UncheckedContent.Single().Reason);
    }

    [Fact]
    public void RevisionProofsChainAndNumber()
    {
        var id = Guid.NewGuid();
        // Two documents built from the same id differ only in Name, so their hashes differ only
        // through content.
        JObject Document(string name) => new JObject { ["WorkflowPattern"] = new JArray(new JObject { ["Id"] = id.ToString(), ["Name"] = name }) };
        var first = Document("A");
        var hash = WorkflowRevisionMetadata.ComputeContentHash(first);
        // Sixty-four lowercase hex digits, and equal content gives an equal hash.
        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.Equal(hash, WorkflowRevisionMetadata.ComputeContentHash(Document("A")));
        // A proof created with a null parent makes the document revision 1.
        first[WorkflowRevisionMetadata.PropertyName] = WorkflowRevisionMetadata.Create(id, hash, null, DateTime.UtcNow);
        Assert.Equal(1, WorkflowRevisionNumbering.Resolve(id, first));

        var second = Document("B");
        Assert.Null(WorkflowRevisionMetadata.Validate(id, second, first[WorkflowRevisionMetadata.PropertyName]));
        // Passing the first proof as parent chains the new proof to it through ParentId.
        var proof = WorkflowRevisionMetadata.Create(id, WorkflowRevisionMetadata.ComputeContentHash(second), first[WorkflowRevisionMetadata.PropertyName], DateTime.UtcNow);
        Assert.Equal(WorkflowRevisionMetadata.GetId(first[WorkflowRevisionMetadata.PropertyName]), (string)proof["ParentId"]);
        second[WorkflowRevisionMetadata.PropertyName] = proof;
        Assert.Equal(2, WorkflowRevisionNumbering.Resolve(id, second));
        // ForEdit gives 2 from the previous proof, the previous number 1 and the new proof.
        Assert.Equal(2, WorkflowRevisionNumbering.ForEdit(id, first[WorkflowRevisionMetadata.PropertyName], 1, proof));
        // Changing ContentHash after Create makes GetValidProof reject the proof and return null.
        proof["ContentHash"] = hash;
        Assert.Null(WorkflowRevisionMetadata.GetValidProof(id, proof));
    }

    [Fact]
    public void LongLogValuesAreElidedAndRestored()
    {
        var big = new string('x', 20000);
        var message = new JObject { ["id"] = "1", ["data"] = big }.ToString();
        // The 20000-character value is replaced by a marker, and Elided records its path.
        var result = WorkflowDesignerMcpMessageElision.Elide(message);
        Assert.Equal(1, result.ElidedCount);
        Assert.DoesNotContain(big, result.Text);
        Assert.True(WorkflowDesignerMcpMessageElision.ContainsMarker(result.Text));
        // The recorded path reads the full value back from the unelided message.
        Assert.True(WorkflowDesignerMcpMessageElision.TryGetValue(message, result.Elided[0].Path, out var value));
        Assert.Equal(big, value);
        Assert.Contains(big, WorkflowDesignerMcpMessageElision.RestoreMarkers(result.Text, message));
        var page = WorkflowDesignerMcpMessageElision.Page("data", value, 16384, 0);
        // 3616 is 20000 minus 16384, so this page holds the characters past the first 16384 and
        // HasMore is false.
        Assert.Equal((3616, false), (page.Length, page.HasMore));
    }

    [Fact]
    public void DiagnosticTextHidesCredentials()
    {
        // A message holding Password= is replaced whole, not just its value.
        Assert.Equal("[REDACTED]", WorkflowDesignerMcpDiagnosticText.Redact("login failed: Password=abc"));
        // The CR LF and the space after it collapse into one space.
        Assert.Equal("timeout after 30 s", WorkflowDesignerMcpDiagnosticText.Redact("timeout\r\n after 30 s"));
        // The literal abc before the reference is dropped, while the reference and the other pairs
        // stay.
        Assert.Equal("Password=${db.pass};Server=x", WorkflowDesignerMcpDiagnosticText.RedactCredentialValues("Password=abc${db.pass};Server=x"));
        // A URL carrying user and password makes the whole text redacted.
        Assert.Equal("[REDACTED]", WorkflowDesignerMcpDiagnosticText.RedactOperationalText("see https://bob:pw@host/x"));
    }

    [Fact]
    public void FormatterRendersForTheEngineOrFails()
    {
        var truncate = new WorkflowDesignerMcpTemplateVariableFormatter { Kind = WorkflowDesignerMcpTemplateVariableFormatterKind.TruncateWithEllipsis, Length = 20 };
        Assert.True(WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(truncate, out var family, out var rendered, out _));
        // The designer's TruncateWithEllipsis kind renders under the engine's name
        // TruncateWithDotDotDot.
        Assert.Equal((WorkflowDesignerMcpTemplateVariableFormatterFamily.Truncation, "TruncateWithDotDotDot(20)"), (family, rendered));
        var replace = new WorkflowDesignerMcpTemplateVariableFormatter { Kind = WorkflowDesignerMcpTemplateVariableFormatterKind.Replace, Text = "-", Replacement = "/" };
        Assert.True(WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(replace, out family, out rendered, out _));
        Assert.Equal((WorkflowDesignerMcpTemplateVariableFormatterFamily.Replace, "Replace(-,/)"), (family, rendered));
        truncate.Length = 0;
        // A zero length fails, and the error text is not empty.
        Assert.False(WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(truncate, out _, out _, out var error));
        Assert.NotEmpty(error);
        // UpperCase with Text set is rejected, because that kind takes no text.
        Assert.False(WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(new WorkflowDesignerMcpTemplateVariableFormatter { Kind = WorkflowDesignerMcpTemplateVariableFormatterKind.UpperCase, Text = "x" }, out _, out _, out _));
        // A custom format with an unbalanced brace is rejected.
        Assert.False(WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(new WorkflowDesignerMcpTemplateVariableFormatter { Kind = WorkflowDesignerMcpTemplateVariableFormatterKind.CustomDateOrNumber, CustomFormat = "yyyy}" }, out _, out _, out _));
    }

    [Fact]
    public void InspectionCloneIsDeepAndCompared()
    {
        var source = new WorkflowDesignerMcpInspectionResult
        {
            WorkflowName = "ADT",
            TransformerHosts = new[] { new WorkflowDesignerMcpTransformerHostSummary { OpaqueReference = "h1", Rows = new[] { new WorkflowDesignerMcpTransformerRowSummary { DisplayLabel = "Map PID-5" } } } }
        };
        // The clone must copy nested rows, so an edit to the clone leaves the source unchanged.
        var clone = WorkflowDesignerMcpReadOnlySemantics.Clone(source);
        Assert.True(WorkflowDesignerMcpReadOnlySemantics.InspectionEquals(source, clone));
        clone.TransformerHosts[0].Rows[0].DisplayLabel = "Map PID-3";
        Assert.Equal("Map PID-5", source.TransformerHosts[0].Rows[0].DisplayLabel);
        // InspectionEquals compares down to the row labels.
        Assert.False(WorkflowDesignerMcpReadOnlySemantics.InspectionEquals(source, clone));
    }

    [Fact]
    public void CodeTransformerInputIsBounded()
    {
        Assert.True(WorkflowDesignerMcpTransformerSpecializedSemantics.IsValid(new WorkflowDesignerMcpTransformerCodeInput { Source = "x = 1;", TraceCode = "" }));
        // The bound on Source lies below 65537 characters, which is 2^16 plus 1.
        Assert.False(WorkflowDesignerMcpTransformerSpecializedSemantics.IsValid(new WorkflowDesignerMcpTransformerCodeInput { Source = new string('a', 65537) }));
        // A lone high surrogate is malformed UTF-16, so it is rejected.
        Assert.False(WorkflowDesignerMcpTransformerSpecializedSemantics.IsValid(new WorkflowDesignerMcpTransformerCodeInput { Comment = "\ud800" }));
        // A null input reports invalid instead of throwing.
        Assert.False(WorkflowDesignerMcpTransformerSpecializedSemantics.IsValid((WorkflowDesignerMcpTransformerCodeInput)null));
    }
}
