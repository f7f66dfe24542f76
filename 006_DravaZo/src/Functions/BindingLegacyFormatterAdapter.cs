/*
 * Parses a colon-separated legacy formatter string, applies each piece to a Variable, and later
 * rebuilds the string from the Variable's edited settings. ParseAndApply splits the text, applies
 * every segment through Variable.ApplyLegacyFormatterSegment, then snapshots each category's
 * rendered value. HasChanges and BuildFormatterText compare that snapshot with the Variable's
 * current settings, so they must be called on an instance from ParseAndApply and with the same
 * Variable. Unchanged segments survive verbatim, changed ones are rewritten in place, and
 * categories newly set are appended.
 */
using System;
using System.Collections.Generic;

namespace DravaZo.Functions
{
    internal sealed class BindingLegacyFormatterAdapter
    {
        /// <summary>
        /// One split piece of the formatter text, kept with the category decided for it at parse
        /// time.
        /// </summary>
        private readonly struct FormatterSegment
        {
            internal FormatterSegment(string text, FormatterCategory category)
            {
                Text = text;
                Category = category;
            }

            internal string Text { get; }

            internal FormatterCategory Category { get; }
        }

        /// <summary>
        /// Segments in their original order, including empty ones, which are classed Opaque.
        /// </summary>
        private readonly IReadOnlyList<FormatterSegment> segments;
        /// <summary>
        /// Snapshot holding one entry for every category in CategoryAppendOrder, so the lookups in
        /// HasChanges and BuildFormatterText never miss.
        /// </summary>
        private readonly Dictionary<FormatterCategory, string> originalValues;

        private BindingLegacyFormatterAdapter(IReadOnlyList<FormatterSegment> segments, Dictionary<FormatterCategory, string> originalValues)
        {
            this.segments = segments;
            this.originalValues = originalValues;
        }

        /// <summary>
        /// The snapshot is taken after Apply, so it holds what the formatter itself set; only later
        /// edits to the Variable count as changes.
        /// </summary>
        internal static BindingLegacyFormatterAdapter ParseAndApply(string formatterText, Variable variable)
        {
            List<FormatterSegment> parsedSegments = Split(formatterText);
            Apply(parsedSegments, variable);
            return new BindingLegacyFormatterAdapter(parsedSegments, CaptureValues(variable));
        }

        /// <summary>
        /// Applies the formatter without keeping any state for a later rebuild.
        /// </summary>
        internal static void Apply(string formatterText, Variable variable)
        {
            Apply(Split(formatterText), variable);
        }

        private static void Apply(IEnumerable<FormatterSegment> formatterSegments, Variable variable)
        {
            foreach (FormatterSegment segment in formatterSegments)
                Variable.ApplyLegacyFormatterSegment(variable, segment.Text);
        }

        /// <summary>
        /// Returns true at the first category whose rendered value differs ordinally from the
        /// snapshot.
        /// </summary>
        internal bool HasChanges(Variable variable)
        {
            foreach (FormatterCategory category in CategoryAppendOrder)
            {
                if (!string.Equals(originalValues[category], GetCurrentValue(variable, category), StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Example: parsed "Padding(3):Foo"; if afterwards only PaddingLength became 5 and Lookup
        /// became "T", then Padding and Lookup are changed. Padding(3) is replaced by "Padding(5)",
        /// "Foo" is kept, and Lookup, which has no segment, is appended, giving
        /// "Padding(5):Foo:Lookup(T)".
        /// </summary>
        internal string BuildFormatterText(Variable variable)
        {
            HashSet<FormatterCategory> changedCategories = new HashSet<FormatterCategory>();
            foreach (FormatterCategory category in CategoryAppendOrder)
            {
                if (!string.Equals(originalValues[category], GetCurrentValue(variable, category), StringComparison.Ordinal))
                    changedCategories.Add(category);
            }

            Dictionary<FormatterCategory, int> firstSegmentIndexByCategory = new Dictionary<FormatterCategory, int>();
            for (int i = 0; i < segments.Count; i++)
            {
                FormatterCategory category = segments[i].Category;
                // Only the first segment of each changed category is recorded as the replacement
                // point; Opaque segments are never rewritten.
                if (category == FormatterCategory.Opaque || !changedCategories.Contains(category) || firstSegmentIndexByCategory.ContainsKey(category))
                    continue;

                firstSegmentIndexByCategory[category] = i;
            }

            HashSet<FormatterCategory> replacedCategories = new HashSet<FormatterCategory>();
            List<string> outputSegments = new List<string>(segments.Count + changedCategories.Count);

            for (int i = 0; i < segments.Count; i++)
            {
                FormatterSegment segment = segments[i];
                if (segment.Category == FormatterCategory.Opaque || !changedCategories.Contains(segment.Category))
                {
                    outputSegments.Add(segment.Text);
                    continue;
                }

                // Later segments of a changed category are dropped, so the category appears once
                // in the output.
                if (firstSegmentIndexByCategory[segment.Category] != i)
                    continue;

                replacedCategories.Add(segment.Category);
                string replacement = GetCurrentValue(variable, segment.Category);
                // An empty rendering means the setting was cleared, so the segment is removed
                // rather than left blank.
                if (!string.IsNullOrEmpty(replacement))
                    outputSegments.Add(replacement);
            }

            // Changed categories with no segment of their own are appended in the fixed
            // CategoryAppendOrder.
            foreach (FormatterCategory category in CategoryAppendOrder)
            {
                if (!changedCategories.Contains(category) || replacedCategories.Contains(category))
                    continue;

                string replacement = GetCurrentValue(variable, category);
                if (!string.IsNullOrEmpty(replacement))
                    outputSegments.Add(replacement);
            }

            return string.Join(":", outputSegments);
        }

        /// <summary>
        /// Splits on colons only at parenthesis depth zero. For example, "Replace(a:b,c):Trim"
        /// gives "Replace(a:b,c)" and "Trim". A ')' with no open '(' is ignored, so depth never
        /// goes negative. Empty input returns no segments, but "a::b" yields an empty middle
        /// segment.
        /// </summary>
        private static List<FormatterSegment> Split(string formatterText)
        {
            List<FormatterSegment> segments = new List<FormatterSegment>();
            if (string.IsNullOrEmpty(formatterText))
                return segments;

            int start = 0;
            int depth = 0;
            for (int i = 0; i < formatterText.Length; i++)
            {
                char current = formatterText[i];
                if (current == '(')
                    depth++;
                else if (current == ')' && depth > 0)
                    depth--;
                else if (current == ':' && depth == 0)
                {
                    AddSegment(segments, formatterText.Substring(start, i - start));
                    start = i + 1;
                }
            }

            // The piece after the last colon is always added, so a trailing colon produces an
            // empty final segment.
            AddSegment(segments, formatterText.Substring(start));
            return segments;
        }

        private static void AddSegment(ICollection<FormatterSegment> segments, string text)
        {
            segments.Add(new FormatterSegment(text, GetCategory(text)));
        }

        /// <summary>
        /// The checks run in order and the first match wins. Encoding names, text formats and
        /// "Trim" must match exactly, case included. The function forms need a case-insensitive
        /// name prefix and a closing ')'; for Truncate no '(' is required. An empty string is
        /// Opaque and anything else is a custom format.
        /// </summary>
        private static FormatterCategory GetCategory(string text)
        {
            if (IsEncoding(text))
                return FormatterCategory.Encoding;
            if (text == "LowerCase" || text == "UpperCase" || text == "TitleCase" || text == "McNameCase")
                return FormatterCategory.TextFormat;
            if ((text.StartsWith("Truncate", StringComparison.InvariantCultureIgnoreCase) && text.EndsWith(")", StringComparison.Ordinal)) || text == "Trim")
                return FormatterCategory.Truncation;
            if (IsFunction(text, "Padding"))
                return FormatterCategory.Padding;
            if (IsFunction(text, "Remove"))
                return FormatterCategory.Remove;
            if (IsFunction(text, "Replace"))
                return FormatterCategory.Replace;
            if (IsFunction(text, "Lookup"))
                return FormatterCategory.Lookup;
            return text.Length == 0 ? FormatterCategory.Opaque : FormatterCategory.CustomFormat;
        }

        /// <summary>
        /// Opaque is not in CategoryAppendOrder, so it is never captured or compared.
        /// </summary>
        private static Dictionary<FormatterCategory, string> CaptureValues(Variable variable)
        {
            Dictionary<FormatterCategory, string> values = new Dictionary<FormatterCategory, string>();
            foreach (FormatterCategory category in CategoryAppendOrder)
                values.Add(category, GetCurrentValue(variable, category));

            return values;
        }

        /// <summary>
        /// Renders a category's current setting back into segment text, or returns an empty string
        /// when unset. For example, PaddingLength 4 gives "Padding(4)", and Replace "a" with
        /// ReplaceWith "b" gives "Replace(a,b)".
        /// </summary>
        private static string GetCurrentValue(Variable variable, FormatterCategory category)
        {
            switch (category)
            {
                case FormatterCategory.Encoding:
                    return variable.Encoding != Encodings.None ? Helpers.GetEnumDescription(variable.Encoding) : string.Empty;
                case FormatterCategory.TextFormat:
                    return variable.TextFormat != TextFormats.None ? Helpers.GetEnumDescription(variable.TextFormat) : string.Empty;
                case FormatterCategory.Truncation:
                    if (variable.Truncation == Truncation.None)
                        return string.Empty;

                    string truncationFunction = Helpers.GetEnumDescription(variable.Truncation);
                    // Trim carries no length; any other non-None truncation gets
                    // "(TruncationLength)" after its description.
                    return variable.Truncation == Truncation.Trim ? truncationFunction : truncationFunction + "(" + variable.TruncationLength + ")";
                case FormatterCategory.Padding:
                    return variable.PaddingLength > 0 ? "Padding(" + variable.PaddingLength + ")" : string.Empty;
                case FormatterCategory.Remove:
                    return !string.IsNullOrEmpty(variable.Remove) ? "Remove(" + variable.Remove + ")" : string.Empty;
                case FormatterCategory.Replace:
                    return !string.IsNullOrEmpty(variable.Replace) ? "Replace(" + variable.Replace + "," + variable.ReplaceWith + ")" : string.Empty;
                case FormatterCategory.Lookup:
                    return !string.IsNullOrEmpty(variable.Lookup) ? "Lookup(" + variable.Lookup + ")" : string.Empty;
                case FormatterCategory.CustomFormat:
                    // A null Format counts as unset, so it compares equal to an empty snapshot.
                    return variable.Format ?? string.Empty;
                default:
                    return string.Empty;
            }
        }

        private static bool IsEncoding(string value)
        {
            return value == "HL7Encode" || value == "HL7QuotesEncode" || value == "XMLEncode" || value == "CSVEncode" || value == "JSONEncode" || value == "HL7Decode" || value == "HL7QuotesDecode" || value == "XMLDecode" || value == "Base64Encode" || value == "Base64Decode" || value == "URLEncode" || value == "URLDecode";
        }

        private static bool IsFunction(string segment, string functionName)
        {
            return segment.StartsWith(functionName + "(", StringComparison.InvariantCultureIgnoreCase) && segment.EndsWith(")", StringComparison.Ordinal);
        }

        private enum FormatterCategory
        {
            Opaque,
            Encoding,
            TextFormat,
            Truncation,
            Padding,
            Remove,
            Replace,
            Lookup,
            CustomFormat
        }

        /// <summary>
        /// The fixed order used for the snapshot, for change detection and for appending categories
        /// that had no segment.
        /// </summary>
        private static readonly FormatterCategory[] CategoryAppendOrder = new[]
        {
            FormatterCategory.Encoding,
            FormatterCategory.TextFormat,
            FormatterCategory.Truncation,
            FormatterCategory.Padding,
            FormatterCategory.Remove,
            FormatterCategory.Replace,
            FormatterCategory.Lookup,
            FormatterCategory.CustomFormat
        };
    }
}
