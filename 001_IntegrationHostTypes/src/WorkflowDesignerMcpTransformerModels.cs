/*
 * Validates, copies and fingerprints requests that add, edit, move or delete transformer rows in a
 * workflow designer, along with the inspection snapshots those requests refer back to.
 * IsValidInput checks the references and the action, hands the definition to IsValidDefinition,
 * and that checks each value through IsValidValue, IsValidPart and IsValidFunction.
 * IsValidInspection checks every host, row, gap and custom parameter of a snapshot, then uses
 * GetAuthorities to require that all their opaque references are distinct.
 * ComputeRequestFingerprint hashes only requests that pass IsValidInput, and Clone deep-copies
 * through a JSON round trip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace IntegrationHost.Types;
/// <summary>
/// Payload carried in a definition's Code property; IsValidDefinition accepts it only when the
/// family is Code, and only if the specialized IsValid check also passes.
/// </summary>
public sealed class WorkflowDesignerMcpTransformerCodeInput
{
    [Description("Optional production C# source, at most 65536 UTF-8 bytes. On Edit, omission preserves Code and derived VariableNames; supplying it refreshes derived metadata and revokes prior runtime-source Trace approval.")]
    public string Source { get; set; }
    [Description("Optional runtime-code comment, at most 2048 UTF-8 bytes. Omission preserves the existing comment on Edit.")]
    public string Comment { get; set; }
    [Description("Optional separate restricted Trace source, at most 65536 UTF-8 bytes. Omission preserves it; empty text skips this Code step in default simulated Trace. It never replaces production Code, changes VariableNames, or approves runtime-source execution.")]
    public string TraceCode { get; set; }
}
/// <summary>
/// IsValidInput allows this payload only for the Custom family, where Parameters must hold zero
/// entries on Add and exactly one on any other action that carries a definition.
/// </summary>
public sealed class WorkflowDesignerMcpTransformerCustomInput
{
    [Description("Select an entry from the latest inspection's CustomTransformerDeclarations. Add requires its declaration reference/fingerprint and an empty Parameters array; after Add, inspect again and Edit the new row one parameter at a time.")]
    public string DeclarationOpaqueReference { get; set; } = string.Empty;
    public string DeclarationFingerprint { get; set; } = string.Empty;
    [Description("Add: omit or use an empty array. Edit: exactly one parameter from the newly inspected row's CustomParameters, with its opaque reference, fingerprint and a typed Source. Do not use parameter names/value dictionaries or raw native settings. Declared output variables are discovered after Add; VariableName is only for SetVariable transformers.")]
    public WorkflowDesignerMcpTransformerCustomParameterInput[] Parameters { get; set; } = System.Array.Empty<WorkflowDesignerMcpTransformerCustomParameterInput>();
}
/// <summary>
/// IsValidInput runs Source through IsValidValue. The default empty value object therefore has to
/// be filled in before a request can pass.
/// </summary>
public sealed class WorkflowDesignerMcpTransformerCustomParameterInput
{
    public string ParameterOpaqueReference { get; set; } = string.Empty;
    public string ParameterFingerprint { get; set; } = string.Empty;
    public WorkflowDesignerMcpTransformerValue Source { get; set; } = new WorkflowDesignerMcpTransformerValue();
}
public sealed class WorkflowDesignerMcpCustomTransformerDeclarationSummary
{
    public string OpaqueReference { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
public sealed class WorkflowDesignerMcpCustomActivityDeclarationSummary
{
    public string OpaqueReference { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
/// <summary>
/// IsValidInspection requires both references, a DisplayName of at most 200 characters with no
/// control characters, and LiteralValue within the UTF-8 text limit. Source may be null, but if it
/// is set it must pass IsValidValue.
/// </summary>
public sealed class WorkflowDesignerMcpCustomTransformerParameterSummary
{
    public string OpaqueReference { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string LiteralValue { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public bool IsEditable { get; set; }
    public bool AllowsBindings { get; set; }
    public bool IsBound { get; set; }
    public WorkflowDesignerMcpTransformerValue Source { get; set; }
}

public static class WorkflowDesignerMcpTransformerSemantics
{
    public const string SemanticCode = "ai.command.transformer.manage";
    public const string SemanticDiffCode = "transformer.changed";
    /// <summary>
    /// Upper bound on the number of hosts in one inspection snapshot.
    /// </summary>
    public const int MaximumHosts = 128;
    /// <summary>
    /// Upper bound on the rows per host; each host must also have exactly one more gap than it has
    /// rows.
    /// </summary>
    public const int MaximumRows = 512;
    /// <summary>
    /// Byte limit shared by every single string checked by Text and by the summed text and path
    /// bytes of a composite value.
    /// </summary>
    public const int MaximumTextUtf8Bytes = 262144;
    /// <summary>
    /// Limits both the number of parts in a composite value and the number of custom parameters on
    /// an inspected row.
    /// </summary>
    public const int MaximumParts = 64;
    /// <summary>
    /// Row authority is required for every action except Add. Gap authority is required only for
    /// Add and Move, and for the other actions both gap strings must be exactly empty, not null.
    /// Delete and Move must carry no definition. For every other action the definition is checked
    /// by family, and Custom additionally needs a valid Source on each parameter.
    /// </summary>
    public static bool IsValidInput(WorkflowDesignerMcpTransformerInput input)
    { if (input == null || input.SchemaVersion != 1 || !Reference(input.InspectionOpaqueReference, 256) || !Reference(input.InspectionFingerprint, 96) || !Reference(input.ActivityOpaqueReference, 256) || !Reference(input.HostOpaqueReference, 256) || !Reference(input.HostFingerprint, 96) || !Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerAction), input.Action) || !Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerFamily), input.Family) || input.Family == WorkflowDesignerMcpTransformerFamily.Unknown || !Authority(input.RowOpaqueReference, input.RowFingerprint, input.Action != WorkflowDesignerMcpTransformerAction.Add) || !Authority(input.GapOpaqueReference, input.GapFingerprint, input.Action == WorkflowDesignerMcpTransformerAction.Add || input.Action == WorkflowDesignerMcpTransformerAction.Move)) return false;
      if (input.Action == WorkflowDesignerMcpTransformerAction.Delete || input.Action == WorkflowDesignerMcpTransformerAction.Move) return input.Definition == null;
      return IsValidDefinition(input.Definition, input.Family, input.Action == WorkflowDesignerMcpTransformerAction.Add) && (input.Family != WorkflowDesignerMcpTransformerFamily.Code || WorkflowDesignerMcpTransformerSpecializedSemantics.IsValid(input.Definition?.Code)) && (input.Family != WorkflowDesignerMcpTransformerFamily.Custom || WorkflowDesignerMcpTransformerSpecializedSemantics.IsValid(input.Definition?.Custom) && input.Definition.Custom.Parameters.Length == (input.Action == WorkflowDesignerMcpTransformerAction.Add ? 0 : 1) && input.Definition.Custom.Parameters.All(parameter => IsValidValue(parameter.Source))); }
    /// <summary>
    /// A null definition is accepted only for Conditional. Each property may be set only for the
    /// family that uses it. On Add, source-bearing families need Source, Mapping needs a
    /// destination field reference or a path but not both, SetVariable needs VariableName, and
    /// Comment needs Comment. Without adding, any of these may be omitted; for example, a Mapping
    /// edit with only AllowMessageStructureToChange passes.
    /// </summary>
    public static bool IsValidDefinition(WorkflowDesignerMcpTransformerDefinition value, WorkflowDesignerMcpTransformerFamily family, bool adding = false)
    { if (value == null) return family == WorkflowDesignerMcpTransformerFamily.Conditional; bool isMapping = family == WorkflowDesignerMcpTransformerFamily.Mapping, isSet = family == WorkflowDesignerMcpTransformerFamily.SetVariable, sourceful = isMapping || isSet || family == WorkflowDesignerMcpTransformerFamily.AppendLine || family == WorkflowDesignerMcpTransformerFamily.Notification || family == WorkflowDesignerMcpTransformerFamily.ForEach; return (value.Source == null || sourceful && IsValidValue(value.Source)) && (!adding || !sourceful || value.Source != null) && (value.DestinationFieldOpaqueReference == null || isMapping && Reference(value.DestinationFieldOpaqueReference)) && (value.DestinationPath == null || isMapping && IsValidMessagePath(value.DestinationPath)) && (value.DestinationPath == null || value.DestinationFieldOpaqueReference == null) && (!adding || !isMapping || value.DestinationFieldOpaqueReference != null || value.DestinationPath != null) && (value.VariableName == null || isSet && WorkflowDesignerMcpAuthoringSemantics.IsReferenceableWorkflowVariableName(value.VariableName)) && (!adding || !isSet || value.VariableName != null) && (value.SampleValue == null || isSet && Text(value.SampleValue)) && (value.UseSampleAsDefault == null || isSet) && (value.AllowMessageStructureToChange == null || isMapping) && (value.Critical == null || family == WorkflowDesignerMcpTransformerFamily.Notification) && (value.Comment == null || family == WorkflowDesignerMcpTransformerFamily.Comment && Text(value.Comment)) && (!adding || family != WorkflowDesignerMcpTransformerFamily.Comment || value.Comment != null) && (value.Code == null || family == WorkflowDesignerMcpTransformerFamily.Code && WorkflowDesignerMcpTransformerSpecializedSemantics.IsValid(value.Code)) && (value.Custom == null || family == WorkflowDesignerMcpTransformerFamily.Custom); }
    /// <summary>
    /// The value is first checked as a part with composite allowed. A non-composite value must have
    /// no parts. A composite needs one to 64 non-composite parts whose Text and Path bytes, summed
    /// as long, stay within 262144; for example, parts with texts "ab" and "c" and empty paths
    /// total 3 bytes.
    /// </summary>
    public static bool IsValidValue(WorkflowDesignerMcpTransformerValue value) { if (value == null || value.Parts == null || value.Parts.Length > MaximumParts || !IsValidPart(value, true)) return false; if (value.Kind != WorkflowDesignerMcpTransformerValueKind.Composite) return value.Parts.Length == 0; return value.Parts.Length != 0 && value.Parts.All(part => IsValidPart(part, false)) && value.Parts.Sum(part => (long)Encoding.UTF8.GetByteCount(part.Text) + Encoding.UTF8.GetByteCount(part.Path)) <= MaximumTextUtf8Bytes; }
    /// <summary>
    /// Every string property must be non-null, so unused ones are empty strings, and each kind may
    /// fill only its own fields. MessagePath needs a valid Path, and ActivityMessage needs an
    /// activity reference and a defined role but an empty Path. Only Text may carry text. Formatter
    /// and Formatters are mutually exclusive, up to eight are allowed, each must render, and Text
    /// and Composite parts may carry none.
    /// </summary>
    private static bool IsValidPart(WorkflowDesignerMcpTransformerValuePart value, bool allowComposite) { if (value == null || !Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerValueKind), value.Kind) || value.SourceFieldOpaqueReference == null || value.SourceActivityOpaqueReference == null || value.Path == null || value.WorkflowVariableOpaqueReference == null || value.WorkflowVariableFingerprint == null || value.DataTableOpaqueReference == null || value.GlobalVariableOpaqueReference == null || value.GlobalVariableFingerprint == null || !Text(value.Text) || value.Formatters == null || value.Formatters.Length > 8 || (value.Formatter != null && value.Formatters.Length != 0) || value.Formatters.Any(formatter => !WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(formatter, out _, out _, out _)) || (value.Formatter != null && !WorkflowDesignerMcpTemplateSemantics.TryRenderFormatter(value.Formatter, out _, out _, out _))) return false; bool source = value.Kind == WorkflowDesignerMcpTransformerValueKind.SourceField, workflow = value.Kind == WorkflowDesignerMcpTransformerValueKind.WorkflowVariable, table = value.Kind == WorkflowDesignerMcpTransformerValueKind.DataTable, global = value.Kind == WorkflowDesignerMcpTransformerValueKind.GlobalVariable, path = value.Kind == WorkflowDesignerMcpTransformerValueKind.MessagePath || value.Kind == WorkflowDesignerMcpTransformerValueKind.ActivityMessage, function = value.Kind == WorkflowDesignerMcpTransformerValueKind.BuiltInFunction; return (source ? Reference(value.SourceFieldOpaqueReference) : value.SourceFieldOpaqueReference.Length == 0) && (function ? IsValidFunction(value.Function) : value.Function == null) && (!path ? value.SourceActivityOpaqueReference.Length == 0 && value.SourceMessageRole == null : Reference(value.SourceActivityOpaqueReference) && value.SourceMessageRole.HasValue && Enum.IsDefined(typeof(WorkflowDesignerMcpMappingMessageRole), value.SourceMessageRole.Value)) && (value.Kind == WorkflowDesignerMcpTransformerValueKind.MessagePath ? IsValidMessagePath(value.Path) : value.Path.Length == 0) && (workflow ? Reference(value.WorkflowVariableOpaqueReference) && Reference(value.WorkflowVariableFingerprint, 96) : value.WorkflowVariableOpaqueReference.Length == 0 && value.WorkflowVariableFingerprint.Length == 0) && (table ? Reference(value.DataTableOpaqueReference) : value.DataTableOpaqueReference.Length == 0) && (global ? Reference(value.GlobalVariableOpaqueReference) && Reference(value.GlobalVariableFingerprint, 96) : value.GlobalVariableOpaqueReference.Length == 0 && value.GlobalVariableFingerprint.Length == 0) && (value.Kind != WorkflowDesignerMcpTransformerValueKind.Text && value.Text.Length != 0 ? false : value.Kind != WorkflowDesignerMcpTransformerValueKind.Composite || allowComposite && value.Formatter == null && value.Formatters.Length == 0) && (value.Formatter == null && value.Formatters.Length == 0 || source || workflow || table || global || path || function); }
    /// <summary>
    /// Each optional setting must be present exactly when its kind uses it: Start for Counter,
    /// Minimum and Maximum for Rand, and offset count and unit for the two date kinds. The date
    /// offset count must be zero or more. Any other kind must leave all five unset.
    /// </summary>
    public static bool IsValidFunction(WorkflowDesignerMcpTransformerFunction value) { if (value == null || !Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerFunctionKind), value.Kind)) return false; bool counter = value.Kind == WorkflowDesignerMcpTransformerFunctionKind.Counter, rand = value.Kind == WorkflowDesignerMcpTransformerFunctionKind.Rand, date = value.Kind == WorkflowDesignerMcpTransformerFunctionKind.RecentDate || value.Kind == WorkflowDesignerMcpTransformerFunctionKind.UpcomingDate; return value.Start.HasValue == counter && value.Minimum.HasValue == rand && value.Maximum.HasValue == rand && value.OffsetCount.HasValue == date && value.OffsetUnit.HasValue == date && (!date || value.OffsetCount.Value >= 0 && Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerDateOffsetUnit), value.OffsetUnit.Value)); }
    /// <summary>
    /// Rejects null, more than 8192 characters, any control character, and any occurrence of the
    /// two-character sequence "${".
    /// </summary>
    public static bool IsValidMessagePath(string value) => value != null && value.Length <= 8192 && Text(value) && !value.Any(char.IsControl) && !value.Contains("${");
    /// <summary>
    /// Gaps must number exactly one more than rows, so three rows need four gaps. A row's
    /// definition is checked without the Add requirements, and only when it is disclosed; otherwise
    /// it must be null. After the per-item checks, every host, row, parameter and gap reference
    /// must be unique under ordinal comparison. Activity references are not part of that uniqueness
    /// check.
    /// </summary>
    public static bool IsValidInspection(WorkflowDesignerMcpTransformerHostSummary[] hosts) { if (hosts == null || hosts.Length > MaximumHosts) return false; if (!hosts.All(host => host != null && Reference(host.OpaqueReference, 256) && Reference(host.Fingerprint, 96) && Reference(host.ActivityOpaqueReference, 256) && Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerHostRole), host.Role) && host.Rows != null && host.Gaps != null && host.Rows.Length <= MaximumRows && host.Gaps.Length == host.Rows.Length + 1 && host.AvailableFamilies != null && host.AvailableFamilies.Length <= 9 && host.AvailableFamilies.All(family => family != WorkflowDesignerMcpTransformerFamily.Unknown && Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerFamily), family)) && host.Rows.All(row => row != null && Reference(row.OpaqueReference, 256) && Reference(row.Fingerprint, 96) && Enum.IsDefined(typeof(WorkflowDesignerMcpTransformerFamily), row.Family) && row.DisplayLabel != null && row.DisplayLabel.Length <= 200 && !row.DisplayLabel.Any(char.IsControl) && (row.DefinitionDisclosed ? IsValidDefinition(row.Definition, row.Family) : row.Definition == null) && row.CustomParameters != null && row.CustomParameters.Length <= MaximumParts && row.CustomParameters.All(parameter => parameter != null && Reference(parameter.OpaqueReference, 256) && Reference(parameter.Fingerprint, 96) && parameter.DisplayName != null && parameter.DisplayName.Length <= 200 && !parameter.DisplayName.Any(char.IsControl) && Text(parameter.LiteralValue) && (parameter.Source == null || IsValidValue(parameter.Source)))) && host.Gaps.All(gap => gap != null && Reference(gap.OpaqueReference, 256) && Reference(gap.Fingerprint, 96)))) return false; var authorities = GetAuthorities(hosts); return authorities.Select(pair => pair.Key).Distinct(StringComparer.Ordinal).Count() == authorities.Count(); }
    /// <summary>
    /// Flattens each host into reference and fingerprint pairs in this order: the host, its rows,
    /// the rows' custom parameters, then its gaps. Null arrays and null entries are skipped, so
    /// partly built snapshots do not throw.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> GetAuthorities(WorkflowDesignerMcpTransformerHostSummary[] hosts) => (hosts ?? Array.Empty<WorkflowDesignerMcpTransformerHostSummary>()).Where(host => host != null).SelectMany(host => new[] { new KeyValuePair<string, string>(host.OpaqueReference, host.Fingerprint) }.Concat((host.Rows ?? Array.Empty<WorkflowDesignerMcpTransformerRowSummary>()).Where(row => row != null).Select(row => new KeyValuePair<string, string>(row.OpaqueReference, row.Fingerprint))).Concat((host.Rows ?? Array.Empty<WorkflowDesignerMcpTransformerRowSummary>()).Where(row => row != null).SelectMany(row => row.CustomParameters ?? Array.Empty<WorkflowDesignerMcpCustomTransformerParameterSummary>()).Where(parameter => parameter != null).Select(parameter => new KeyValuePair<string, string>(parameter.OpaqueReference, parameter.Fingerprint))).Concat((host.Gaps ?? Array.Empty<WorkflowDesignerMcpTransformerGapSummary>()).Where(gap => gap != null).Select(gap => new KeyValuePair<string, string>(gap.OpaqueReference, gap.Fingerprint))));
    public static WorkflowDesignerMcpTransformerInput Clone(WorkflowDesignerMcpTransformerInput value) => Copy(value); public static WorkflowDesignerMcpTransformerHostSummary Clone(WorkflowDesignerMcpTransformerHostSummary value) => Copy(value); public static WorkflowDesignerMcpTransformerValue Clone(WorkflowDesignerMcpTransformerValue value) => Copy(value);
    /// <summary>
    /// Copies by serializing to compact JSON and deserializing into a new graph. Only what
    /// Newtonsoft.Json serializes is carried over, and a null input returns null.
    /// </summary>
    private static T Copy<T>(T value) => value == null ? default : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, Formatting.None));
    /// <summary>
    /// An invalid request throws ArgumentException rather than being hashed. The digest is SHA-256
    /// over the compact JSON, with the hyphens that BitConverter adds removed and the result
    /// lowercased. A result therefore looks like "transformerreq1_" followed by 64 hex characters,
    /// and requests that serialize the same way get the same fingerprint.
    /// </summary>
    public static string ComputeRequestFingerprint(WorkflowDesignerMcpTransformerInput input) { if (!IsValidInput(input)) throw new ArgumentException("The transformer request is invalid."); using (var sha256 = SHA256.Create()) return $"transformerreq1_{BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(input, Formatting.None)))).Replace("-", string.Empty).ToLowerInvariant()}"; }
    /// <summary>
    /// When the pair is required, the reference is limited to 256 characters and the fingerprint to
    /// 96. When it is not required, both must be exactly empty strings, so null is rejected.
    /// </summary>
    private static bool Authority(string reference, string fingerprint, bool required) => required ? Reference(reference) && Reference(fingerprint, 96) : reference == string.Empty && fingerprint == string.Empty;
    /// <summary>
    /// Rejects null, empty or all-whitespace values, values longer than max, values with leading or
    /// trailing whitespace, and values containing control characters.
    /// </summary>
    private static bool Reference(string value, int max = 256) => !string.IsNullOrWhiteSpace(value) && value.Length <= max && value == value.Trim() && !value.Any(char.IsControl);
    /// <summary>
    /// The strict encoder throws on unpaired surrogates, which are reported as invalid instead of
    /// being replaced. Null fails, an empty string passes, and the limit is counted in UTF-8 bytes,
    /// not characters.
    /// </summary>
    private static bool Text(string value) { if (value == null) return false; try { return new UTF8Encoding(false, true).GetByteCount(value) <= MaximumTextUtf8Bytes; } catch (EncoderFallbackException) { return false; } }
}
