/*
 * Gates workflow export on a stored-credential check and prepares workflow documents for saving.
 * The gate clones the candidate bytes, analyzes that copy, asks for confirmation only when stored
 * credentials are reported, and delivers the same copy. Workflow metadata is read as a plain JSON
 * object with dates left as strings. Reference metadata is cleared or copied as one fixed set of
 * properties. The file projection deep-clones a document and strips properties still at their
 * defaults from recognized settings, transformer rows and filters, leaving anything unrecognized
 * untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Sequences preparation approval, preparation restoration, and save/cancel. The preparation is restored
    /// once preparing approval returns or throws, before approval and save run.
    /// </summary>
    public static class WorkflowExportCredentialGate
    {
        public const string Title = "Export Workflow";
        public const string Message = "This workflow contains passwords or other credentials stored directly in its settings. Anyone with the exported file may be able to read them.";
        public const string UncheckedNote = "Some custom or unrecognized settings could not be checked.";
        public const string CancelText = "Cancel";
        public const string ExportAnywayText = "Export anyway";

        /// <summary>
        /// A null analysis counts as fully checked and yields the plain Message; otherwise
        /// UncheckedNote follows after a blank line.
        /// </summary>
        public static string BuildMessage(WorkflowExportCredentialAnalysis analysis) => !(analysis?.HasUncheckedContent ?? false)
            ? Message
            : Message + "\n\n" + UncheckedNote;

        /// <summary>
        /// prepareApproval returns the approval step rather than the approval itself. Preparation
        /// is therefore undone before the user is asked, and save runs only after approval returns
        /// true.
        /// </summary>
        public static bool SaveAfterExportApproval(Func<Func<bool>> prepareApproval, Action restorePreparation, Func<bool> save)
        {
            if (prepareApproval == null) throw new ArgumentNullException(nameof(prepareApproval));
            if (restorePreparation == null) throw new ArgumentNullException(nameof(restorePreparation));
            if (save == null) throw new ArgumentNullException(nameof(save));
            Func<bool> approve;
            try
            {
                // If preparing throws, the finally still restores the preparation and the
                // exception propagates, so neither approve nor save runs.
                approve = prepareApproval();
            }
            finally
            {
                restorePreparation();
            }
            // The && short-circuits, so a declined approval never calls save. The result is true
            // only when both approve and save return true.
            return approve() && save();
        }

        /// <summary>Freezes the candidate and delivers it only after confirmation, when required.</summary>
        public static bool Deliver(byte[] candidate, Func<WorkflowExportCredentialAnalysis, bool> confirm, Action<byte[]> deliver, WorkflowExportCredentialOptions options = null)
        {
            if (candidate == null) throw new ArgumentNullException(nameof(candidate));
            if (confirm == null) throw new ArgumentNullException(nameof(confirm));
            if (deliver == null) throw new ArgumentNullException(nameof(deliver));
            // Analysis and delivery both use this private copy. Changes the caller makes to
            // candidate during confirmation cannot make the delivered bytes differ from the
            // checked bytes.
            var frozen = (byte[])candidate.Clone();
            var analysis = WorkflowExportCredentialAnalyzer.Analyze(frozen, options);
            // Confirmation is asked only when stored credentials were found, so clean content is
            // delivered without a prompt. A decline returns false, and deliver is never called.
            if (analysis.ContainsStoredCredentials && !confirm(analysis)) return false;
            deliver(frozen);
            return true;
        }

        /// <summary>
        /// Keeps the same order as Deliver: clone, analyze, await confirmation when needed, then
        /// await delivery. An exception from confirm or deliver surfaces through the returned task.
        /// </summary>
        public static async Task<bool> DeliverAsync(byte[] candidate, Func<WorkflowExportCredentialAnalysis, Task<bool>> confirm, Func<byte[], Task> deliver, WorkflowExportCredentialOptions options = null)
        {
            if (candidate == null) throw new ArgumentNullException(nameof(candidate));
            if (confirm == null) throw new ArgumentNullException(nameof(confirm));
            if (deliver == null) throw new ArgumentNullException(nameof(deliver));
            var frozen = (byte[])candidate.Clone();
            var analysis = WorkflowExportCredentialAnalyzer.Analyze(frozen, options);
            if (analysis.ContainsStoredCredentials && !await confirm(analysis)) return false;
            await deliver(frozen);
            return true;
        }
    }

    /// <summary>Reads workflow metadata as an ordinary JSON object without date parsing.</summary>
    public sealed class WorkflowMetadataJsonConverter : JsonConverter
    {
        public override bool CanWrite => false;
        /// <summary>
        /// Applies only to JObject, so other metadata types keep their normal handling.
        /// </summary>
        public override bool CanConvert(Type objectType) => objectType == typeof(Newtonsoft.Json.Linq.JObject);
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null becomes a null object instead of an error from JObject.Load.
            if (reader.TokenType == JsonToken.Null) return null;
            // The reader's setting is saved and restored in the finally, so tokens the caller
            // reads afterwards keep their original date handling.
            var oldDateParsing = reader.DateParseHandling;
            try
            {
                // With None, a date-shaped string stays a string value, so the metadata can be
                // written back unchanged.
                reader.DateParseHandling = DateParseHandling.None;
                return Newtonsoft.Json.Linq.JObject.Load(reader);
            }
            finally { reader.DateParseHandling = oldDateParsing; }
        }
        /// <summary>
        /// CanWrite is false, so the serializer writes JObject itself; this throws only when called
        /// directly.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
            throw new NotSupportedException("Workflow metadata uses the ordinary JSON writer.");
    }

    /// <summary>Carriers, schema, and completeness flags owned by workflow-reference metadata.</summary>
    public static class WorkflowReferenceMetadata
    {
        public const int Schema = 1;
        /// <summary>
        /// Clear and Copy act on exactly these names, so adding a name here extends both.
        /// </summary>
        public static readonly string[] PropertyNames =
        {
            "ReferencedGlobalVariables",
            "ReferencedLookupTables",
            "ReferencedDataTables",
            "ReferenceAnalysisSchema",
            "ReferencedGlobalVariablesComplete",
            "ReferencedLookupTablesComplete",
            "ReferencedDataTablesComplete",
        };

        public static void Clear(Newtonsoft.Json.Linq.JObject document)
        {
            // A null document is left alone without error.
            if (document == null) return;
            foreach (var name in PropertyNames) document.Remove(name);
        }

        public static void Copy(Newtonsoft.Json.Linq.JObject source, Newtonsoft.Json.Linq.JObject destination)
        {
            // Clearing first means the destination never keeps an old value for a property the
            // source lacks. With a null source, the destination simply ends up cleared.
            Clear(destination);
            if (source == null || destination == null) return;
            foreach (var name in PropertyNames)
                if (source.TryGetValue(name, out var value)) destination[name] = value.DeepClone();
        }
    }

    /// <summary>Builds the file form of a workflow document with built-in default settings removed.</summary>
    public static class WorkflowRevisionFileProjection
    {
        /// <summary>
        /// Holds names without the namespace prefix; CompactTransformer strips Settings before
        /// looking a name up, using ordinal comparison.
        /// </summary>
        private static readonly HashSet<string> TransformerTypes = new HashSet<string>(new[] {
            "CreateVariableTransformerAction", "CreateMappingTransformerAction", "CreateParameterTransformerAction",
            "AppendLineTransformerAction", "NotificationTransformerAction", "CommentTransformerAction",
            "CodeTransformerAction", "CustomTransformerAction", "ForEachTransformerAction", "NextTransformerAction",
            "BeginConditionalTransformerAction", "EndConditionalTransformerAction"
        }, StringComparer.Ordinal);
        /// <summary>
        /// Namespace prefix shared by every built-in setting and transformer type name that this
        /// class compares against.
        /// </summary>
        private const string Settings = "DravaZo.Functions.Settings.";

        /// <summary>Deep-clones the document and removes default values from built-in settings.</summary>
        public static Newtonsoft.Json.Linq.JObject BuildFileProjection(Newtonsoft.Json.Linq.JObject document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // All removals happen on the clone, so the caller's document is unchanged.
            var projection = (Newtonsoft.Json.Linq.JObject)document.DeepClone();
            // A missing or non-array WorkflowPattern, and any non-object entries, leave the clone
            // as it is.
            if (projection["WorkflowPattern"] is Newtonsoft.Json.Linq.JArray settings)
                foreach (var setting in settings.OfType<Newtonsoft.Json.Linq.JObject>()) CompactSetting(setting);
            return projection;
        }

        private static void CompactSetting(Newtonsoft.Json.Linq.JObject setting)
        {
            var type = GetBuiltInType(setting);
            // Settings whose type is not built-in are never modified.
            if (type == null) return;
            // Transformer and filter settings only compact their rows and filters, then return.
            // They skip the Disabled and VariableTransformers handling below.
            if (type == Settings + "TransformerSetting" || type == Settings + "FilterSetting")
            {
                CompactRows(setting["Transformers"] as Newtonsoft.Json.Linq.JArray);
                if (type == Settings + "FilterSetting") CompactFilters(setting["Filters"] as Newtonsoft.Json.Linq.JArray);
                return;
            }
            // These five setting types share the Disabled flag and a VariableTransformers row
            // list; the two blocks below add type-specific defaults.
            if (type == Settings + "Receivers.DirectoryScanReceiverSetting" || type == Settings + "Receivers.MLLPReceiverSetting" ||
                type == Settings + "Senders.MLLPSenderSetting" || type == Settings + "Senders.CodeSenderSetting" ||
                type == Settings + "Activities.CustomActivityContainerSetting")
            {
                RemoveDefault(setting, "Disabled", false);
                CompactRows(setting["VariableTransformers"] as Newtonsoft.Json.Linq.JArray);
            }
            if (type == Settings + "Receivers.DirectoryScanReceiverSetting")
            {
                // SearchForNewFiles defaults to true, so only a stored true is removed, while
                // false is kept.
                RemoveDefault(setting, "SearchForNewFiles", true);
                foreach (var name in new[] { "EndAfterProcessing", "DeleteFileOnComplete", "MoveIntoDirectoryOnComplete" }) RemoveDefault(setting, name, false);
                RemoveDefault(setting, "ErrorAction", 0);
                RemoveDefault(setting, "LineSeperator", 0);
            }
            else if (type == Settings + "Senders.MLLPSenderSetting")
            {
                RemoveDefault(setting, "WaitForResponse", true);
                foreach (var name in new[] { "UseResponse", "UseSsl", "KeepConnectionOpen" }) RemoveDefault(setting, name, false);
            }
        }
        private static void CompactRows(Newtonsoft.Json.Linq.JArray rows)
        {
            if (rows != null) foreach (var row in rows.OfType<Newtonsoft.Json.Linq.JObject>()) CompactTransformer(row);
        }
        private static void CompactTransformer(Newtonsoft.Json.Linq.JObject row)
        {
            var type = GetBuiltInType(row);
            // A row is compacted only when its type is built-in, carries the Settings prefix, and
            // its short name is in TransformerTypes; any other row is left intact.
            if (type == null || !type.StartsWith(Settings, StringComparison.Ordinal) || !TransformerTypes.Contains(type.Substring(Settings.Length))) return;
            RemoveSourceDefaults(row);
            if (type == Settings + "CreateVariableTransformerAction" || type == Settings + "CreateMappingTransformerAction")
            {
                // For example, "Start": 0 is removed but "Start": 5 is kept, and
                // "TruncationLength" is removed only when it equals 50.
                foreach (var name in new[] { "Start", "End", "Encoding", "TextFormat", "Truncation", "PaddingLength" }) RemoveDefault(row, name, 0);
                RemoveDefault(row, "TruncationLength", 50);
                foreach (var name in new[] { "Format", "Remove", "Replace", "ReplaceWith", "Lookup" }) RemoveDefault(row, name, string.Empty);
                // Only the two types above reach this point, so the else branch handles
                // CreateMappingTransformerAction.
                if (type == Settings + "CreateVariableTransformerAction") RemoveDefault(row, "SampleValueIsDefaultValue", false);
                else RemoveDefault(row, "AllowMessageStructureToChange", false);
            }
            if (type == Settings + "CreateParameterTransformerAction") RemoveDefault(row, "IsRequired", false);
            if (type == Settings + "BeginConditionalTransformerAction") CompactFilters(row["Filters"] as Newtonsoft.Json.Linq.JArray);
            // Only Parameters values that are CreateParameterTransformerAction objects are
            // compacted, through a recursive call that removes IsRequired and source defaults.
            if (type == Settings + "CustomTransformerAction" && row["Parameters"] is Newtonsoft.Json.Linq.JObject parameters)
                foreach (var value in parameters.Properties().Select(p => p.Value).OfType<Newtonsoft.Json.Linq.JObject>())
                    if (GetBuiltInType(value) == Settings + "CreateParameterTransformerAction") CompactTransformer(value);
        }
        private static void CompactFilters(Newtonsoft.Json.Linq.JArray filters)
        {
            if (filters == null) return;
            foreach (var filter in filters.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                var type = GetBuiltInType(filter);
                var known = type == "DravaZo.MessageFilters.StringMessageFilter" || type == "DravaZo.MessageFilters.DateMessageFilter" ||
                            type == "DravaZo.MessageFilters.FilterGroup";
                // Only these three filter types have their defaults removed.
                if (!known) continue; // unknown/custom filters are never touched or normalized
                RemoveSourceDefaults(filter);
                RemoveDefault(filter, "Conjunction", 0);
                RemoveDefault(filter, "IncludesRepeatFields", true);
                RemoveDefault(filter, "IsValid", true);
                RemoveDefault(filter, "ToDirection", 2);
                // The match is on the exact string, so a GUID written in another format, such as
                // with braces, is kept.
                RemoveDefault(filter, "ToSetting", Guid.Empty.ToString("D"));
                RemoveDefault(filter, "ToType", 0);
                RemoveEmptyNamespaces(filter, "ToNamespaces");
            }
        }
        private static void RemoveSourceDefaults(Newtonsoft.Json.Linq.JObject row)
        {
            RemoveDefault(row, "FromDirection", 2);
            RemoveDefault(row, "FromType", 7);
            RemoveDefault(row, "FromSetting", Guid.Empty.ToString("D"));
            RemoveEmptyNamespaces(row, "FromNamespaces");
        }
        private static void RemoveEmptyNamespaces(Newtonsoft.Json.Linq.JObject value, string name)
        {
            // Only an empty object is removed; an empty array, a null value or a non-empty object
            // is kept.
            if (value[name] is Newtonsoft.Json.Linq.JObject ns && !ns.HasValues) value.Remove(name);
        }
        private static void RemoveDefault(Newtonsoft.Json.Linq.JObject value, string name, object defaultValue)
        {
            // FromObject turns 0 into an Integer token, false into a Boolean token and
            // string.Empty into a String token.
            var expected = Newtonsoft.Json.Linq.JToken.FromObject(defaultValue);
            var actual = value[name];
            // The type check means 0.0 (Float) or "0" (String) is kept where the default is the
            // integer 0. A missing property is a no-op.
            if (actual != null && actual.Type == expected.Type && Newtonsoft.Json.Linq.JToken.DeepEquals(actual, expected)) value.Remove(name);
        }

        private static string GetBuiltInType(Newtonsoft.Json.Linq.JObject value)
        {
            // A missing or non-string $type means the object is not treated as built-in.
            if (value["$type"] == null || value["$type"].Type != Newtonsoft.Json.Linq.JTokenType.String) return null;
            var type = value["$type"].Value<string>();
            var comma = type.IndexOf(',');
            // Without a comma there is no assembly part, so the type cannot be checked against the
            // expected assembly.
            if (comma < 0) return null;
            try
            {
                var assembly = new AssemblyName(type.Substring(comma + 1).Trim());
                // The type counts as built-in only when the assembly name matches and the version
                // is absent or exactly 1.0.0.0. Any other version yields null.
                return assembly.Name == "DravaZoWorkflow" && (assembly.Version == null || assembly.Version == new Version(1, 0, 0, 0))
                    ? type.Substring(0, comma).Trim()
                    : null;
            }
            catch (Exception exception) when (exception is ArgumentException || exception is System.IO.FileLoadException)
            {
                // An assembly part that cannot be parsed makes the type unrecognized, so no
                // defaults are removed from that object.
                return null;
            }
        }
    }
}
