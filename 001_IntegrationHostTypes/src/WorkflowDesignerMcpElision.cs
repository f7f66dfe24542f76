/*
 * Shrinks messages longer than 16,384 characters by replacing each string value over 1,024
 * characters with an [elided path: length characters, hint] marker. Callers can then fetch an
 * original by path, read it in pages, and put originals back wherever markers survive in an edited
 * copy. Each public entry point first runs Detect. Detect picks HL7 from the MSH, FHS or BHS
 * header, or picks JSON or XML when the input parses, and returns the parsed tree. WalkHl7 walks
 * HL7 text through a callback, while JsonLeaves and XmlLeaves walk the trees. No state is kept
 * between calls: TryGetValue recomputes the same paths Elide used, and RestoreMarkers rebuilds the
 * same markers. Anything unparsed, or still over 65,536 characters after elision, becomes an
 * 8,192-character head plus one marker for the path text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpMessageElision
    {
        /// <summary>
        /// Messages at or below this length pass through Elide untouched, and TryGetValue and
        /// RestoreMarkers treat them as holding no markers: 16,384 characters are left alone,
        /// 16,385 are processed.
        /// </summary>
        public const int LeaveAloneCharacters = 16384;
        /// <summary>
        /// Only values strictly longer than this are replaced: a 1,024-character value stays and a
        /// 1,025-character one becomes a marker. HL7 segments and fields at or below it are copied
        /// without being split.
        /// </summary>
        public const int ElideValueCharacters = 1024;
        /// <summary>
        /// Length of the head kept when a message is delivered head-only; SafeLength may shorten it
        /// by one to keep a surrogate pair whole.
        /// </summary>
        public const int UnstructuredHeadCharacters = 8192;
        /// <summary>
        /// Largest page Page returns. Page also uses it for a requested length of zero or less, and
        /// IsValidPageRequest rejects anything larger.
        /// </summary>
        public const int MaxPageCharacters = 8192;
        /// <summary>
        /// Caps both the Elided array and the number of originals passed to the callback;
        /// ElidedCount still reports the full count.
        /// </summary>
        public const int MaxListedValues = 256;
        /// <summary>
        /// Path naming the whole message: TryGetValue answers it with the entire text at any
        /// length, and JsonPath never yields it for a property. Hint also returns this string as
        /// its plain-text label.
        /// </summary>
        public const string WholeTextPath = "text";
        /// <summary>
        /// The limits are written out as numbers here rather than read from the constants, so this
        /// wording must be edited along with them.
        /// </summary>
        public const string Notice =
            "Large message values were elided: messages over 16 KB have each value over 1,024 characters replaced by an [elided ...] marker naming its path. To read one, ask again with valuePath set to that path, valueOffset and valueLength (at most 8,192 characters per page).";

        private enum Format { Text, Hl7, Json, Xml }
        /// <summary>
        /// Matches a marker only up to its unit word, without needing the hint or the closing
        /// bracket. Both [elided PID[1]-5: 2048 characters, text] and [elided text: 12000 more
        /// characters] match; the path part may be 1 to 600 characters with no line break.
        /// </summary>
        private static readonly Regex MarkerPattern = new Regex(@"\[elided [^\r\n]{1,600}?: \d+ (more )?characters", RegexOptions.CultureInvariant);

        public static WorkflowDesignerMcpElisionResult Elide(string text)
        {
            return Elide(text, null);
        }

        /// <summary>
        /// The callback receives each replaced original as (path, value), only after elision has
        /// finished, and for at most MaxListedValues pairs. Null or short input comes back as is
        /// with ElidedCount 0. JSON and XML are reserialized even when no value is long enough to
        /// replace, so Text can differ in layout while Changed is false.
        /// </summary>
        public static WorkflowDesignerMcpElisionResult Elide(string text, Action<string, string> originals)
        {
            WorkflowDesignerMcpElisionResult result = new WorkflowDesignerMcpElisionResult {Text = text};
            if (text == null || text.Length <= LeaveAloneCharacters) return result;

            List<WorkflowDesignerMcpElidedValue> elided = new List<WorkflowDesignerMcpElidedValue>();
            // values stays null when no callback is given, so the elide helpers skip collecting
            // originals.
            List<KeyValuePair<string, string>> values = originals == null ? null : new List<KeyValuePair<string, string>>();
            String rendered;
            JToken json;
            XDocument xml;
            // Detect hands back the parsed JSON or XML, so the message is parsed only once here.
            switch (Detect(text, out json, out xml))
            {
                case Format.Hl7: rendered = ElideHl7(text, elided, values); break;
                case Format.Json: rendered = ElideJson(text, json, elided, values); break;
                case Format.Xml: rendered = ElideXml(xml, elided, values); break;
                // Plain text has no value structure, so it falls straight into the head-only
                // branch below.
                default: rendered = null; break;
            }

            // A message that is not read as HL7, JSON or XML, or whose elided
            // form is still too large, is delivered as a head passage.
            if (rendered == null || rendered.Length > 65536)
            {
                int head = SafeLength(text, UnstructuredHeadCharacters);
                // Entries from a structured attempt are dropped; the result lists only the
                // whole-text entry, so ElidedCount becomes 1.
                elided.Clear();
                elided.Add(new WorkflowDesignerMcpElidedValue
                    {Path = WholeTextPath, OriginalLength = text.Length, Hint = Hint(text)});
                // The head marker has no hint, unlike the listed entry, so RestoreMarkers can
                // rebuild it from the length alone. For a 20,000-character message it reads
                // [elided text: 11808 more characters].
                result.Text = text.Substring(0, head) + Marker(WholeTextPath, text.Length - head, "more characters", null);
                result.HeadOnly = true;
                // The callback then receives the full message under text, which matches what
                // TryGetValue returns for that path.
                if (values != null) { values.Clear(); values.Add(new KeyValuePair<string, string>(WholeTextPath, text)); }
            }
            else
            {
                result.Text = rendered;
            }

            if (values != null) foreach (KeyValuePair<string, string> pair in values.Take(MaxListedValues)) originals(pair.Key, pair.Value);
            result.ElidedCount = elided.Count;
            // Elided is capped at MaxListedValues, so a caller can compare its length with
            // ElidedCount to see whether the list was cut.
            result.Elided = elided.Take(MaxListedValues).ToArray();
            return result;
        }

        /// <summary>
        /// Reparses the message and recomputes paths the way Elide does, without consulting any
        /// earlier result. Only values over ElideValueCharacters can be found, and a plain-text
        /// message yields only the text path. When several values match, the first in document
        /// order wins.
        /// </summary>
        public static bool TryGetValue(string text, string path, out string value)
        {
            value = null;
            if (text == null || string.IsNullOrEmpty(path)) return false;
            // text is answered before the length check, so even a short message is returned whole
            // for it.
            if (path == WholeTextPath) { value = text; return true; }
            if (text.Length <= LeaveAloneCharacters) return false;

            List<KeyValuePair<string, string>> found = new List<KeyValuePair<string, string>>();
            JToken json; XDocument xml;
            switch (Detect(text, out json, out xml))
            {
                case Format.Hl7:
                    char[] separators = Hl7Separators(text);
                    // The callback returns null, so WalkHl7 keeps every value and its rebuilt
                    // output is discarded; the walk only produces paths.
                    WalkHl7(text, delegate(string leafPath, string leaf)
                    {
                        if (leafPath == path || Sanitize(leafPath, separators) == path) found.Add(new KeyValuePair<string, string>(leafPath, leaf));
                        return null;
                    });
                    break;
                case Format.Json:
                    foreach (JValue leaf in JsonLeaves(json))
                    {
                        // Accepts either the short path written in markers or the $-prefixed
                        // JSON.NET path: items[1]/data and $.items[0].data name the same value.
                        if (JsonPath(leaf) == path || JsonNetPath(leaf) == path) found.Add(new KeyValuePair<string, string>(path, (string)leaf.Value));
                    }
                    break;
                case Format.Xml:
                    foreach (XmlLeaf leaf in XmlLeaves(xml))
                    {
                        if (leaf.Path == path) found.Add(new KeyValuePair<string, string>(path, leaf.Value));
                    }
                    break;
            }
            if (found.Count == 0) return false;
            value = found[0].Value;
            return true;
        }

        public static bool ContainsMarker(string text)
        {
            return text != null && MarkerPattern.IsMatch(text);
        }

        /// <summary>
        /// Re-elides the original to learn which markers were written, then replaces each marker
        /// still present with its value, encoded for the format. A marker that was altered even
        /// slightly no longer matches and stays. Text without "[elided " returns unchanged at once.
        /// </summary>
        public static string RestoreMarkers(string edited, string original)
        {
            if (edited == null || original == null || original.Length <= LeaveAloneCharacters || edited.IndexOf("[elided ", StringComparison.Ordinal) < 0) return edited;

            // Elide runs again only to learn whether the original was delivered head-only; the
            // text it produces is not used.
            if (Elide(original).HeadOnly)
            {
                int head = SafeLength(original, UnstructuredHeadCharacters);
                string marker = Marker(WholeTextPath, original.Length - head, "more characters", null);
                // The head marker is rebuilt exactly as Elide wrote it and replaced with
                // everything after the head. The result is the edited head followed by the
                // original tail.
                return edited.Replace(marker, original.Substring(head));
            }

            List<KeyValuePair<string, string>> replacements = new List<KeyValuePair<string, string>>();
            JToken json;
            XDocument xml;
            switch (Detect(original, out json, out xml))
            {
                case Format.Hl7:
                    char[] separators = Hl7Separators(original);
                    WalkHl7(original, delegate(string path, string value)
                    {
                        // The key is the sanitized marker as it appears in the HL7 output, and the
                        // value is the raw field content.
                        replacements.Add(new KeyValuePair<string, string>(Sanitize(Marker(path, value.Length, "characters", Hint(value)), separators), value));
                        return null;
                    });
                    break;
                case Format.Json:
                    foreach (JValue leaf in JsonLeaves(json))
                    {
                        string value = (string)leaf.Value;
                        // JsonConvert.ToString quotes and escapes both sides, so the whole string
                        // token, quotes included, is swapped for the quoted original. A marker
                        // copied into the middle of a longer string is not matched.
                        replacements.Add(new KeyValuePair<string, string>(JsonConvert.ToString(Marker(JsonPath(leaf), value.Length, "characters", Hint(value))), JsonConvert.ToString(value)));
                    }
                    break;
                case Format.Xml:
                    foreach (XmlLeaf leaf in XmlLeaves(xml))
                    {
                        // The marker is matched as it stands in the XML output, and the original
                        // goes back with XML special characters escaped by SecurityElement.Escape,
                        // except inside a CDATA section, where it goes back as is.
                        replacements.Add(new KeyValuePair<string, string>(Marker(leaf.Path, leaf.Value.Length, "characters", Hint(leaf.Value)), leaf.Raw ? leaf.Value : SecurityElement.Escape(leaf.Value)));
                    }
                    break;
            }
            // Every occurrence of each marker is replaced, so a marker copied to two places is
            // restored in both.
            foreach (KeyValuePair<string, string> replacement in replacements) edited = edited.Replace(replacement.Key, replacement.Value);
            return edited;
        }

        /// <summary>
        /// Clamps bad input rather than rejecting it: a null value pages as empty, the offset is
        /// clamped to the value, and the length is clamped to 1..MaxPageCharacters. Example: a
        /// 20,000-character value at offset 16,384 with length 0 yields 3,616 characters and
        /// HasMore false.
        /// </summary>
        public static WorkflowDesignerMcpValuePage Page(string path, string value, int offset, int length)
        {
            value = value ?? string.Empty;
            if (offset < 0) offset = 0;
            if (offset > value.Length) offset = value.Length;
            // An offset on the second half of a surrogate pair moves back one, so the page starts
            // at the pair and Offset reports the moved position.
            if (offset > 0 && offset < value.Length && char.IsLowSurrogate(value[offset])) offset--;
            if (length <= 0 || length > MaxPageCharacters) length = MaxPageCharacters;
            int count = Math.Min(length, value.Length - offset);
            // A page that would end on the first half of a pair drops it when more text follows,
            // so that pair starts the next page at Offset + Length.
            if (count > 0 && offset + count < value.Length && char.IsHighSurrogate(value[offset + count - 1])) count--;

            return new WorkflowDesignerMcpValuePage
            {
                Path = path,
                Offset = offset,
                Length = count,
                TotalLength = value.Length,
                Text = value.Substring(offset, count),
                HasMore = offset + count < value.Length
            };
        }

        /// <summary>
        /// Length 0 passes and Page reads it as a full page; an offset beyond the value also
        /// passes, and Page clamps it.
        /// </summary>
        public static bool IsValidPageRequest(string path, int offset, int length)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.Length <= 512
                && !path.Any(char.IsControl)
                && offset >= 0
                && length >= 0
                && length <= MaxPageCharacters;
        }

        /// <summary>
        /// HL7 is chosen from the first three characters before any whitespace is skipped. JSON or
        /// XML is chosen only when the input parses; a parse failure yields Text instead of
        /// throwing.
        /// </summary>
        private static Format Detect(string text, out JToken json, out XDocument xml)
        {
            json = null;
            xml = null;
            // Needing more than 8 characters lets Hl7Separators read the field separator at index
            // 3 and four encoding characters at indexes 4 to 7.
            if (text.Length > 8 && (text.StartsWith("MSH", StringComparison.Ordinal) || text.StartsWith("FHS", StringComparison.Ordinal) ||
                 text.StartsWith("BHS", StringComparison.Ordinal))) return Format.Hl7;

            int start = 0;
            while (start < text.Length && char.IsWhiteSpace(text[start])) start++;
            if (start == text.Length) return Format.Text;
            char first = text[start];
            if (first == '{' || first == '[')
            {
                try
                {
                    // Dates stay strings, so they remain elidable and reserialize unchanged.
                    // Floats parse as decimal, so their digits survive reserialization. Nesting
                    // deeper than 128 fails the parse and the message becomes Text.
                    using (JsonTextReader reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal, MaxDepth = 128 })
                    {
                        json = JToken.ReadFrom(reader);
                        // Content after the first value throws, so the message becomes Text.
                        while (reader.Read()) { }
                    }
                    return Format.Json;
                }
                catch (JsonException) { return Format.Text; }
            }
            if (first == '<')
            {
                try
                {
                    // DTDs are refused and no external resources are resolved; a document carrying
                    // a DTD throws XmlException and is treated as Text.
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(new StringReader(text), settings))
                    {
                        // Whitespace is kept so ElideXml's unformatted output stays close to the
                        // input, which means text() indexes count whitespace nodes too.
                        xml = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
                    }
                    return Format.Xml;
                }
                catch (XmlException) { return Format.Text; }
            }
            return Format.Text;
        }

        /// <summary>
        /// Lets WalkHl7 rebuild the message with each long leaf swapped for its sanitized marker,
        /// recording the entry and the original for each leaf.
        /// </summary>
        private static string ElideHl7(string text, List<WorkflowDesignerMcpElidedValue> elided, List<KeyValuePair<string, string>> values)
        {
            char[] separators = Hl7Separators(text);
            return WalkHl7(text, delegate(string path, string value)
            {
                if (values != null) values.Add(new KeyValuePair<string, string>(path, value));
                elided.Add(new WorkflowDesignerMcpElidedValue { Path = path, OriginalLength = value.Length, Hint = Hint(value) });
                return Sanitize(Marker(path, value.Length, "characters", Hint(value)), separators);
            });
        }

        /// <summary>
        /// Returns five characters in header order: the field separator, then component,
        /// repetition, escape and subcomponent. Every caller here runs after Detect has required
        /// more than 8 characters, so the default set is not reached through them.
        /// </summary>
        private static char[] Hl7Separators(string text)
        {
            char field = text[3];
            string encoding = text.Length > 8 ? text.Substring(4, 4) : "^~\\&";
            return new[] {field}.Concat(encoding).ToArray();
        }

        /// <summary>
        /// Passes each long leaf to the callback as (path, value): a non-null return replaces the
        /// leaf and null keeps it. Line breaks are copied exactly. Only pieces individually over
        /// ElideValueCharacters are descended into, so a long field made of short pieces comes back
        /// unchanged.
        /// </summary>
        private static string WalkHl7(string text, Func<string, string, string> leaf)
        {
            char[] separators = Hl7Separators(text);
            char field = separators[0];
            // Hl7Separators always returns five characters, so these fallbacks only guard the
            // indexing; the escape character at index 3 is not a split level.
            char component = separators.Length > 1 ? separators[1] : '^';
            char repeat = separators.Length > 2 ? separators[2] : '~';
            char subComponent = separators.Length > 4 ? separators[4] : '&';

            StringBuilder output = new StringBuilder(Math.Min(text.Length, 65536));
            Dictionary<string, int> occurrences = new Dictionary<string, int>(StringComparer.Ordinal);
            int position = 0;
            while (position < text.Length)
            {
                int end = position;
                while (end < text.Length && text[end] != '\r' && text[end] != '\n') end++;
                string segment = text.Substring(position, end - position);
                int nameEnd = segment.IndexOf(field);
                string name = nameEnd < 0 ? segment : segment.Substring(0, nameEnd);
                int occurrence;
                occurrences.TryGetValue(name, out occurrence);
                // Counts are 1-based per segment name, so the second OBX segment gives paths
                // starting OBX[2].
                if (segment.Length > 0) occurrences[name] = ++occurrence;

                if (segment.Length <= ElideValueCharacters)
                {
                    output.Append(segment);
                }
                else
                {
                    string[] fields = segment.Split(field);
                    bool header = name == "MSH" || name == "FHS" || name == "BHS";
                    for (int index = 1; index < fields.Length; index++)
                    {
                        if (fields[index].Length <= ElideValueCharacters) continue;
                        // In a header the field separator itself is field 1, so fields[1] holds
                        // the encoding characters and is never elided. Later numbers shift by one:
                        // MSH fields[9] is MSH[1]-10, while PID fields[5] is PID[1]-5.
                        if (header && index == 1) continue;
                        int fieldNumber = header ? index + 1 : index;
                        string path = name + "[" + occurrence.ToString(CultureInfo.InvariantCulture) + "]-" + fieldNumber.ToString(CultureInfo.InvariantCulture);
                        fields[index] = SplitLevel(fields[index], path, new[] {repeat, component, subComponent}, 0, leaf);
                    }
                    // Rejoining with the same separator keeps every short field character for
                    // character.
                    output.Append(string.Join(field.ToString(), fields));
                }
                position = end;
                while (position < text.Length && (text[position] == '\r' || text[position] == '\n')) position++;
                output.Append(text, end, position - end);
            }
            return output.ToString();
        }

        /// <summary>
        /// Splits at one level and recurses into each part over ElideValueCharacters, naming
        /// repetitions ~n and components or subcomponents .n; a level with no separator adds
        /// nothing to the path. Example: if PID-5 holds a~LONG^x, the second repetition is
        /// PID[1]-5~2 and its first component, LONG, is the leaf PID[1]-5~2.1.
        /// </summary>
        private static string SplitLevel(string value, string path, char[] levels, int level, Func<string, string, string> leaf)
        {
            // Past the last level the piece is a leaf; a null from the callback keeps the
            // original.
            if (level >= levels.Length) return leaf(path, value) ?? value;
            string[] parts = value.Split(levels[level]);
            if (parts.Length == 1) return SplitLevel(value, path, levels, level + 1, leaf);
            for (int index = 0; index < parts.Length; index++)
            {
                if (parts[index].Length <= ElideValueCharacters) continue;
                string number = (index + 1).ToString(CultureInfo.InvariantCulture);
                string partPath = level == 0 ? path + "~" + number : path + "." + number;
                parts[index] = SplitLevel(parts[index], partPath, levels, level + 1, leaf);
            }
            return string.Join(levels[level].ToString(), parts);
        }

        private static string ElideJson(string original, JToken json, List<WorkflowDesignerMcpElidedValue> elided, List<KeyValuePair<string, string>> values)
        {
            // Leaves are gathered into an array before any is rewritten, so the walk does not run
            // over a tree that is changing.
            foreach (JValue leaf in JsonLeaves(json).ToArray())
            {
                string value = (string)leaf.Value;
                string path = JsonPath(leaf);
                if (values != null) values.Add(new KeyValuePair<string, string>(path, value));
                elided.Add(new WorkflowDesignerMcpElidedValue { Path = path, OriginalLength = value.Length, Hint = Hint(value) });
                leaf.Value = Marker(path, value.Length, "characters", Hint(value));
            }
            // Layout is not kept: any newline in the original gives indented output, otherwise the
            // output is compact.
            Newtonsoft.Json.Formatting formatting = original.IndexOf('\n') >= 0 ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None;
            return json.ToString(formatting);
        }

        /// <summary>
        /// Yields string values longer than ElideValueCharacters in document order, including a
        /// bare root string. Numbers, booleans, nulls and property names are never elided.
        /// </summary>
        private static IEnumerable<JValue> JsonLeaves(JToken json)
        {
            JContainer container = json as JContainer;
            return (container == null ? new JToken[] {json} : container.DescendantsAndSelf()).OfType<JValue>().Where(item => item.Type == JTokenType.String && ((string)item.Value).Length > ElideValueCharacters);
        }

        /// <summary>
        /// Builds the path upward from the leaf, with a 1-based index attached to the property that
        /// holds the array: {"items":[{"data":"..."}]} gives items[1]/data, and a root array gives
        /// [1]. Nested arrays, awkward names, a root string and the reserved name text fall back to
        /// the JSON.NET form.
        /// </summary>
        private static string JsonPath(JToken token)
        {
            string path = string.Empty;
            for (JToken node = token; node.Parent != null; node = node.Parent)
            {
                JArray array = node.Parent as JArray;
                if (array != null)
                {
                    if (array.Parent is JArray) return JsonNetPath(token);
                    path = "[" + (array.IndexOf(node) + 1).ToString(CultureInfo.InvariantCulture) + "]" + (path.Length == 0 ? path : "/" + path);
                }
                else
                {
                    JProperty property = node.Parent as JProperty;
                    // A JProperty's parent is its JObject, which adds nothing, so that step is
                    // skipped; the name comes from the JObject whose parent is the JProperty.
                    if (property == null) continue;
                    string name = property.Name;
                    // A name this path cannot carry falls back to the JSON.NET path:
                    // a slash or bracket would read as a separator, a leading dollar
                    // as the root.
                    if (name.Length == 0 || name != name.Trim() || name[0] == '$' || name.IndexOfAny(new[] {'/', '[', ']'}) >= 0) return JsonNetPath(token);
                    // A name joins an index with no slash, as in items[1], and joins a following
                    // name with a slash, as in a/b.
                    path = name + (path.Length == 0 || path[0] == '[' ? path : "/" + path);
                }
            }
            // text is reserved for the whole message, so a top-level property of that name becomes
            // $.text instead.
            return path.Length == 0 || path == WholeTextPath ? JsonNetPath(token) : path;
        }

        /// <summary>
        /// JSON.NET indexes are 0-based, unlike JsonPath: $.items[0].data, $[0] for a root array,
        /// or $ for a root value.
        /// </summary>
        private static string JsonNetPath(JToken token)
        {
            return token.Path.Length == 0 ? "$" : (token.Path.StartsWith("[", StringComparison.Ordinal) ? "$" + token.Path : "$." + token.Path);
        }

        private static string ElideXml(XDocument xml, List<WorkflowDesignerMcpElidedValue> elided, List<KeyValuePair<string, string>> values)
        {
            // All leaves are collected before any Replace runs, so paths are taken from the
            // unmodified document.
            foreach (XmlLeaf leaf in XmlLeaves(xml).ToArray())
            {
                if (values != null) values.Add(new KeyValuePair<string, string>(leaf.Path, leaf.Value));
                elided.Add(new WorkflowDesignerMcpElidedValue { Path = leaf.Path, OriginalLength = leaf.Value.Length, Hint = Hint(leaf.Value) });
                leaf.Replace(Marker(leaf.Path, leaf.Value.Length, "characters", Hint(leaf.Value)));
            }
            // XDocument.ToString drops the declaration, so it is written in front.
            return (xml.Declaration == null ? string.Empty : xml.Declaration.ToString()) + xml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// One long value found by XmlLeaves; Replace writes a new value into the same attribute or
        /// text node it came from.
        /// </summary>
        private sealed class XmlLeaf
        {
            internal string Path;
            internal string Value;
            internal Action<string> Replace;
            internal bool Raw;
        }

        private static IEnumerable<XmlLeaf> XmlLeaves(XDocument xml)
        {
            if (xml.Root == null) yield break;
            Stack<KeyValuePair<XElement, string>> stack = new Stack<KeyValuePair<XElement, string>>();
            stack.Push(new KeyValuePair<XElement, string>(xml.Root, "/" + xml.Root.Name.LocalName + "[1]"));
            while (stack.Count > 0)
            {
                KeyValuePair<XElement, string> current = stack.Pop();
                XElement element = current.Key;
                foreach (XAttribute attribute in element.Attributes())
                {
                    if (attribute.Value.Length > ElideValueCharacters)
                    {
                        XAttribute target = attribute;
                        yield return new XmlLeaf { Path = current.Value + "/@" + attribute.Name.LocalName, Value = attribute.Value, Replace = text => target.Value = text };
                    }
                }
                int textIndex = 0;
                Dictionary<string, int> names = new Dictionary<string, int>(StringComparer.Ordinal);
                List<KeyValuePair<XElement, string>> children = new List<KeyValuePair<XElement, string>>();
                foreach (XNode node in element.Nodes())
                {
                    XText text = node as XText;
                    if (text != null)
                    {
                        textIndex++;
                        if (text.Value.Length > ElideValueCharacters)
                        {
                            XText target = text;
                            yield return new XmlLeaf { Path = current.Value + "/text()[" + textIndex.ToString(CultureInfo.InvariantCulture) + "]", Value = text.Value, Replace = value => target.Value = value, Raw = text is XCData };
                        }
                    }
                    else
                    {
                        XElement child = node as XElement;
                        // Comments and processing instructions are neither values nor counted
                        // siblings.
                        if (child == null) continue;
                        string childName = child.Name.LocalName;
                        int count;
                        names.TryGetValue(childName, out count);
                        names[childName] = ++count;
                        children.Add(new KeyValuePair<XElement, string>(child, current.Value + "/" + childName + "[" + count.ToString(CultureInfo.InvariantCulture) + "]"));
                    }
                }
                // Children are pushed in reverse so the first child pops first, keeping document
                // order.
                for (int index = children.Count - 1; index >= 0; index--) stack.Push(children[index]);
            }
        }

        /// <summary>
        /// The format is [elided PATH: N UNIT], with ", HINT" before the bracket when a hint is
        /// given, e.g. [elided PID[1]-5: 2048 characters, looks like base64]. RestoreMarkers
        /// depends on this exact text.
        /// </summary>
        private static string Marker(string path, int length, string unit, string hint)
        {
            return "[elided " + path + ": " + length.ToString(CultureInfo.InvariantCulture) + " " + unit + (string.IsNullOrEmpty(hint) ? string.Empty : ", " + hint) + "]";
        }

        // Keeps the marker clear of every HL7 delimiter.
        private static string Sanitize(string marker, char[] separators)
        {
            StringBuilder text = new StringBuilder(marker);
            // Each of the five header characters becomes an underscore, so with the default
            // separators the path PID[1]-5~2.1 shows as PID[1]-5_2.1.
            for (int index = 0; index < text.Length; index++) if (Array.IndexOf(separators, text[index]) >= 0) text[index] = '_';
            return text.ToString();
        }

        private static int SafeLength(string text, int length)
        {
            if (text.Length <= length) return text.Length;
            // A cut that would split a surrogate pair is made one earlier: a high surrogate at
            // index 8,191 gives a head of 8,191.
            return char.IsHighSurrogate(text[length - 1]) ? length - 1 : length;
        }

        // Says what kind of value was elided: base64, formatted text, or plain text.
        private static string Hint(string value)
        {
            // Only the first 4,096 characters are inspected, so a long value is classed by its
            // start.
            int sample = Math.Min(value.Length, 4096), encoded = 0, blank = 0;
            for (int index = 0; index < sample; index++)
            {
                char character = value[index];
                if (character >= 'A' && character <= 'Z' || character >= 'a' && character <= 'z' || character >= '0' && character <= '9' || character == '+' || character == '/' || character == '=') encoded++;
                else if (character == '\r' || character == '\n' || character == ' ') blank++;
            }
            // Base64 needs at least 64 sampled characters, each either from the base64 alphabet or
            // a CR, LF or space, with alphabet characters above nine tenths; a full 4,096 sample
            // needs at least 3,687.
            if (sample >= 64 && encoded + blank == sample && encoded > sample * 9 / 10) return "looks like base64";
            // Formatted text is recognised by either of two HL7 escape sequences found anywhere in
            // the value, not just in the sample.
            if (value.IndexOf(@"\X0D\", StringComparison.Ordinal) >= 0 || value.IndexOf(@"\.br\", StringComparison.Ordinal) >= 0) return "looks like formatted text";
            return WholeTextPath;
        }
    }

    /// <summary>
    /// Outcome of Elide: Text is what gets read, ElidedCount counts every replaced value, and
    /// Elided lists at most MaxListedValues of them.
    /// </summary>
    public sealed class WorkflowDesignerMcpElisionResult
    {
        public string Text { get; set; }
        public int ElidedCount { get; set; }
        /// <summary>
        /// Reflects only whether values were replaced, not whether Text differs from the input.
        /// </summary>
        public bool Changed { get { return ElidedCount > 0; } }
        /// <summary>
        /// True when Text is an 8,192-character head plus one whole-message marker.
        /// </summary>
        public bool HeadOnly { get; set; }
        public WorkflowDesignerMcpElidedValue[] Elided { get; set; } = Array.Empty<WorkflowDesignerMcpElidedValue>();
    }

    /// <summary>
    /// One listed replacement; Elide leaves Source null, and a null Source is left out of JSON.
    /// </summary>
    public sealed class WorkflowDesignerMcpElidedValue
    {
        public string Path { get; set; } = string.Empty;
        public int OriginalLength { get; set; }
        public string Hint { get; set; } = string.Empty;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }
    }

    public sealed class WorkflowDesignerMcpValuePageRequest
    {
        public string Path { get; set; } = string.Empty;
        public int Offset { get; set; }
        /// <summary>
        /// Defaults to a full page; ActivityId and Template below are left out of JSON when null.
        /// </summary>
        public int Length { get; set; } = WorkflowDesignerMcpMessageElision.MaxPageCharacters;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ActivityId { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Template { get; set; }
    }

    /// <summary>
    /// Offset and Length are the values Page actually used after clamping and surrogate adjustment;
    /// HasMore is true when text remains after the page.
    /// </summary>
    public sealed class WorkflowDesignerMcpValuePage
    {
        public string Path { get; set; } = string.Empty;
        public int Offset { get; set; }
        public int Length { get; set; }
        public int TotalLength { get; set; }
        public bool HasMore { get; set; }
        public string Text { get; set; } = string.Empty;
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }
    }

    public sealed class WorkflowDesignerMcpNamedTemplateSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public bool PayloadDisclosed { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Payload { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpNamedTemplateSetSummary
    {
        public WorkflowDesignerMcpNamedTemplateRole Role { get; set; }
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpNamedTemplateSummary[] Templates { get; set; } = Array.Empty<WorkflowDesignerMcpNamedTemplateSummary>();
    }

    public sealed class WorkflowDesignerMcpNamedTemplateInput
    {
        /// <summary>
        /// SchemaVersion defaults to 1; Payload alone has no default and stays null when it is not
        /// supplied.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpNamedTemplateAction Action { get; set; }
        public string TemplateSetOpaqueReference { get; set; } = string.Empty;
        public string TemplateSetFingerprint { get; set; } = string.Empty;
        public string TemplateOpaqueReference { get; set; } = string.Empty;
        public string TemplateFingerprint { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Payload { get; set; }
    }
}
