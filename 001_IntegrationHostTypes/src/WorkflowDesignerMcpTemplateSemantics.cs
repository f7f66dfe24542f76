/*
 * Renders a closed template-variable formatter into the formatter segment the workflow engine
 * reads after a variable name (as in ${PID-5:UpperCase:Truncate(20)}), and names the family the
 * formatter belongs to. A formatter may fill only the fields its kind uses; arguments must stay
 * within the template contract limits and hold no character that would end or split the variable
 * expression.
 */
using System;
using System.Globalization;
using System.Linq;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Stateless checks and rendering for formatters; TryRenderFormatter is the entry point, and
    /// both reserved lists are read only by IsCustomFormat.
    /// </summary>
    public static class WorkflowDesignerMcpTemplateSemantics
    {
        /// <summary>Segment words the engine reads as formatters of their own, so a custom format may not be one.</summary>
        private static readonly string[] ReservedSegments =
        {
            "HL7Encode", "HL7Decode", "HL7QuotesEncode", "HL7QuotesDecode", "XMLEncode", "XMLDecode", "CSVEncode", "JSONEncode",
            "Base64Encode", "Base64Decode", "URLEncode", "URLDecode", "LowerCase", "UpperCase", "TitleCase", "McNameCase", "Trim"
        };

        /// <summary>
        /// Prefixes matched case-insensitively against each colon piece of a custom format;
        /// Truncate has no parenthesis, so it also catches TruncateWithDotDotDot and any other
        /// piece that begins with Truncate.
        /// </summary>
        private static readonly string[] ReservedFunctions = { "Truncate", "Padding(", "Remove(", "Replace(", "Lookup(" };

        /// <summary>Copies the formatter with null strings turned into empty ones; null stays null.</summary>
        public static WorkflowDesignerMcpTemplateVariableFormatter Clone(WorkflowDesignerMcpTemplateVariableFormatter source) => source == null
            ? null
            : new WorkflowDesignerMcpTemplateVariableFormatter
            {
                Kind = source.Kind,
                Length = source.Length,
                Text = source.Text ?? string.Empty,
                Replacement = source.Replacement ?? string.Empty,
                CustomFormat = source.CustomFormat ?? string.Empty
            };

        /// <summary>
        /// Returns false with a user-facing message in error when the formatter is null, of an
        /// undefined kind, carries a field its kind does not use, or has an argument out of bounds.
        /// On success rendered holds the engine's formatter segment, such as "Truncate(20)".
        /// </summary>
        public static bool TryRenderFormatter(WorkflowDesignerMcpTemplateVariableFormatter formatter, out WorkflowDesignerMcpTemplateVariableFormatterFamily family, out string rendered, out string error)
        {
            // Every out value is set before any check, so each early return hands back the default
            // family and empty rendered text alongside the error.
            family = default;
            rendered = string.Empty;
            error = string.Empty;
            // Enum.IsDefined also rejects an integer cast to the kind that names no declared
            // member, such as 999.
            if (formatter == null || !Enum.IsDefined(typeof(WorkflowDesignerMcpTemplateVariableFormatterKind), formatter.Kind))
            {
                error = "Select one supported formatter kind.";
                return false;
            }
            var kind = formatter.Kind;
            // Nulls become empty strings so the length checks below never touch null; Clone
            // applies the same normalisation.
            string text = formatter.Text ?? string.Empty, replacement = formatter.Replacement ?? string.Empty, custom = formatter.CustomFormat ?? string.Empty;
            // Only Truncate, TruncateWithEllipsis and Padding read Length, only Remove and Replace
            // read Text, Replacement belongs to Replace alone and CustomFormat to
            // CustomDateOrNumber alone.
            bool usesLength = kind == WorkflowDesignerMcpTemplateVariableFormatterKind.Truncate || kind == WorkflowDesignerMcpTemplateVariableFormatterKind.TruncateWithEllipsis || kind == WorkflowDesignerMcpTemplateVariableFormatterKind.Padding;
            bool usesText = kind == WorkflowDesignerMcpTemplateVariableFormatterKind.Remove || kind == WorkflowDesignerMcpTemplateVariableFormatterKind.Replace;
            // Any field outside the kind's set must be zero or empty. UpperCase with Length 5, or
            // Remove with a Replacement, fails here before any bound is checked.
            if ((!usesLength && formatter.Length != 0) || (!usesText && text.Length != 0) || (kind != WorkflowDesignerMcpTemplateVariableFormatterKind.Replace && replacement.Length != 0) || (kind != WorkflowDesignerMcpTemplateVariableFormatterKind.CustomDateOrNumber && custom.Length != 0))
            {
                error = "The formatter carries a value its kind does not use.";
                return false;
            }
            // Length is bounded only for kinds that use it; a Truncate of 0, or of one above
            // MaximumFormatterLength, fails.
            if (usesLength && (formatter.Length < 1 || formatter.Length > WorkflowDesignerMcpTemplateContract.MaximumFormatterLength))
            {
                error = "The formatter length must be between 1 and " + WorkflowDesignerMcpTemplateContract.MaximumFormatterLength.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }
            // Replace splits its argument at the first comma, so the text may hold a comma only as the whole text ",".
            if (usesText && (text.Length == 0 || !IsArgument(text) || !IsArgument(replacement) && replacement.Length != 0 || (kind == WorkflowDesignerMcpTemplateVariableFormatterKind.Replace && text != "," && text.Contains(','))))
            {
                error = "The formatter text must be 1 to " + WorkflowDesignerMcpTemplateContract.MaximumFormatterArgumentCharacters.ToString(CultureInfo.InvariantCulture) + " characters without control characters, braces, parentheses or colons.";
                return false;
            }
            // CustomFormat is the only field whose content is vetted by trial formatting; see
            // IsCustomFormat.
            if (kind == WorkflowDesignerMcpTemplateVariableFormatterKind.CustomDateOrNumber && !IsCustomFormat(custom))
            {
                error = "The custom format must be a date or number format of at most " + WorkflowDesignerMcpTemplateContract.MaximumCustomFormatCharacters.ToString(CultureInfo.InvariantCulture) + " characters.";
                return false;
            }
            // Invariant culture keeps the digits plain, so Length 20 renders as Truncate(20)
            // whatever the host culture.
            string length = formatter.Length.ToString(CultureInfo.InvariantCulture);
            switch (kind)
            {
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Hl7Encode: rendered = "HL7Encode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Hl7Decode: rendered = "HL7Decode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Hl7QuotesEncode: rendered = "HL7QuotesEncode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Hl7QuotesDecode: rendered = "HL7QuotesDecode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.XmlEncode: rendered = "XMLEncode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.XmlDecode: rendered = "XMLDecode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.CsvEncode: rendered = "CSVEncode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.JsonEncode: rendered = "JSONEncode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Base64Encode: rendered = "Base64Encode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Base64Decode: rendered = "Base64Decode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.UrlEncode: rendered = "URLEncode"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.UrlDecode: rendered = "URLDecode"; break;
                // From here to Currency the segment is a .NET standard or custom format string
                // rather than one of the reserved words.
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Hl7Date: rendered = "yyyyMMdd"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Hl7DateTimeMinute: rendered = "yyyyMMddHHmm"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Hl7DateTimeSecond: rendered = "yyyyMMddHHmmss"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.ShortDateTime: rendered = "g"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.LongDateTime: rendered = "G"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.ShortDate: rendered = "d"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.LongDate: rendered = "D"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.IsoDateTimeSpace: rendered = "yyyy-MM-dd HH:mm:ss"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.IsoDateTimeT: rendered = "yyyy-MM-ddTHH:mm:ss"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Currency: rendered = "C"; break;
                // Passed through as given. IsCustomFormat has already confirmed it is not blank
                // and that none of its colon pieces is, or begins with, a reserved word.
                case WorkflowDesignerMcpTemplateVariableFormatterKind.CustomDateOrNumber: rendered = custom; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.LowerCase: rendered = "LowerCase"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.UpperCase: rendered = "UpperCase"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.TitleCase: rendered = "TitleCase"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.McNameCase: rendered = "McNameCase"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Trim: rendered = "Trim"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Truncate: rendered = "Truncate(" + length + ")"; break;
                // The rendered word differs from the kind name: TruncateWithEllipsis emits
                // TruncateWithDotDotDot.
                case WorkflowDesignerMcpTemplateVariableFormatterKind.TruncateWithEllipsis: rendered = "TruncateWithDotDotDot(" + length + ")"; break;
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Padding: rendered = "Padding(" + length + ")"; break;
                // Remove and Replace embed their text verbatim. IsArgument has already kept out
                // the braces, parentheses and colons that would end or split the expression.
                case WorkflowDesignerMcpTemplateVariableFormatterKind.Remove: rendered = "Remove(" + text + ")"; break;
                // Any kind not matched above lands here and renders as Replace; text a with
                // replacement b gives Replace(a,b).
                default: rendered = "Replace(" + text + "," + replacement + ")"; break;
            }
            // The family comes from comparing the kind's underlying value with boundary members,
            // so it depends on the order of the enum declaration. A kind at or below UrlDecode is
            // Encoding, then up to CustomDateOrNumber DateAndNumber, up to McNameCase TextAndName,
            // and up to TruncateWithEllipsis Truncation. Padding and Remove match exactly, and
            // everything else is Replace.
            family = kind <= WorkflowDesignerMcpTemplateVariableFormatterKind.UrlDecode ? WorkflowDesignerMcpTemplateVariableFormatterFamily.Encoding
                : kind <= WorkflowDesignerMcpTemplateVariableFormatterKind.CustomDateOrNumber ? WorkflowDesignerMcpTemplateVariableFormatterFamily.DateAndNumber
                : kind <= WorkflowDesignerMcpTemplateVariableFormatterKind.McNameCase ? WorkflowDesignerMcpTemplateVariableFormatterFamily.TextAndName
                : kind <= WorkflowDesignerMcpTemplateVariableFormatterKind.TruncateWithEllipsis ? WorkflowDesignerMcpTemplateVariableFormatterFamily.Truncation
                : kind == WorkflowDesignerMcpTemplateVariableFormatterKind.Padding ? WorkflowDesignerMcpTemplateVariableFormatterFamily.Padding
                : kind == WorkflowDesignerMcpTemplateVariableFormatterKind.Remove ? WorkflowDesignerMcpTemplateVariableFormatterFamily.Remove
                : WorkflowDesignerMcpTemplateVariableFormatterFamily.Replace;
            return true;
        }

        /// <summary>
        /// Empty text passes, so a caller that needs a value tests its length separately. Otherwise
        /// the text must be at most MaximumFormatterArgumentCharacters long, with no control
        /// character, brace, parenthesis or colon; commas are allowed here.
        /// </summary>
        private static bool IsArgument(string value) =>
            value.Length <= WorkflowDesignerMcpTemplateContract.MaximumFormatterArgumentCharacters &&
            !value.Any(character => char.IsControl(character) || "{}():".IndexOf(character) >= 0);

        /// <summary>
        /// The engine joins colon-separated pieces back into one format, so a colon is allowed, but no
        /// piece may read as another formatter, and the format must apply to a date or a number.
        /// </summary>
        private static bool IsCustomFormat(string value)
        {
            // Rejects blank or overlong text, control characters and braces. It then splits on
            // colons and rejects any empty piece, any piece equal to a reserved word (exact and
            // case-sensitive), and any piece that starts with a reserved function
            // (case-insensitive). yyyy-MM-dd:UpperCase fails on its second piece, and HH::mm fails
            // on the empty middle piece.
            if (string.IsNullOrWhiteSpace(value) || value.Length > WorkflowDesignerMcpTemplateContract.MaximumCustomFormatCharacters ||
                value.Any(character => char.IsControl(character) || character == '{' || character == '}') ||
                value.Split(':').Any(piece => piece.Length == 0 || ReservedSegments.Contains(piece) || ReservedFunctions.Any(name => piece.StartsWith(name, StringComparison.OrdinalIgnoreCase))))
                return false;
            try
            {
                // A fixed date is formatted in invariant culture only as a probe: the output is
                // discarded, and the format is accepted when no FormatException is raised.
                string.Format(CultureInfo.InvariantCulture, "{0:" + value + "}", new DateTime(2000, 1, 2, 3, 4, 5));
                return true;
            }
            catch (FormatException) { }
            // Reached only when the date probe threw; a decimal gets the same trial, and a second
            // FormatException rejects the format.
            try
            {
                string.Format(CultureInfo.InvariantCulture, "{0:" + value + "}", 1234.5m);
                return true;
            }
            catch (FormatException) { return false; }
        }
    }
}
