/*
 * Parses the text of one variable token, either a binding expression or a legacy
 * "Name:segment:segment" form, into formatting options on a Variable. It then applies those
 * options to values and turns them back into expression text. GetVariable sends binding-style text
 * to the binding parser and adapter, and sends anything else through a colon split in which each
 * segment after the name goes to ApplyLegacyFormatterSegment. The ProcessValue overloads call the
 * static ProcessFormat methods, which apply Format, then FormatTextValue (case, truncation,
 * remove, replace, lookup, padding) for the string and bool paths, then EncodeValue. In
 * simulation-only execution, ValidateTraceFormat and the length checks enforce size limits before
 * any work is done.
 */
namespace DravaZo.Functions
{
    using DravaZo.Integrations;
    using System;
    using System.Linq;
    using DravaZo;
    using DravaZo.Execution;

    /// <summary>
    /// Instances carry the options that parsing sets; the static formatting methods read them back
    /// only through IValueCanBeFormatted.
    /// </summary>
    public class Variable : IValueCanBeFormatted
    {
        /// <summary>
        /// Marks text that may be binding syntax; IsBindingCandidate also checks the character that
        /// follows it.
        /// </summary>
        private const string BindingPrefix = "Binding";

        /// <summary>
        /// Non-null only when the text parsed as a binding; ToString uses this to pick between
        /// binding output and "${...}" output.
        /// </summary>
        private DravaZo.WorkflowExpressions.BindingExpression bindingExpression;
        /// <summary>
        /// Set only for a valid binding expression; ToString uses it to detect changed options and
        /// to rebuild the formatter text.
        /// </summary>
        private BindingLegacyFormatterAdapter bindingFormatterAdapter;

        /// <summary>
        /// Gets the length the value is truncated to.
        /// </summary>
        public int TruncationLength { get; set; } = 50;
        
        public int Start { get; set; }

        public int End { get; set; }

        /// <summary>
        /// Gets the variable name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the encoding for the value.
        /// </summary>
        public Encodings Encoding { get; set; }

        /// <summary>
        ///  Gets the format for the value.
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// Indicates if the user has specified a format for the variable or if it is the format found in the message.
        /// </summary>
        public bool hasFormat { get { return !string.IsNullOrEmpty(Format); } }

        /// <summary>
        /// The variable will be substituted using the CallingActivityID's RetVal[n] string instead of the message that is passed to the service.
        /// </summary>
        [AiIgnore]
        public bool IsActivityBinding { get; set; }


        /// <summary>
        /// Set by the exact segments LowerCase, UpperCase, TitleCase or McNameCase; FormatTextValue
        /// applies it.
        /// </summary>
        public TextFormats TextFormat { get; set; }



        /// <summary>
        /// Get the way the content of the component is truncated.
        /// </summary>
        public Truncation Truncation { get; set; }

        /// <summary>
        /// Width for left padding with '0', applied after all other text steps; 0 turns padding
        /// off.
        /// </summary>
        public int PaddingLength { get; set; }

        /// <summary>
        /// Get text to find and the text to replace it with.
        /// </summary>
        public string Replace { get; set; }

        /// <summary>
        /// Gets the character(s) that replace the Replace text.
        /// </summary>
        [AiIgnore]
        public string ReplaceWith { get; set; }

        /// <summary>
        /// Gets removed text
        /// </summary>
        [AiIgnore]
        public string Remove { get; set; }

        /// <summary>
        /// Name of the lookup table that FormatTextValue passes to LookupTables together with the
        /// value.
        /// </summary>
        public string Lookup { get; set; }

        /// <summary>
        /// Starts from a fresh Variable, so all options begin at their defaults, with
        /// TruncationLength at 50.
        /// </summary>
        public static Variable GetVariable(string text)
        {
            return GetVariable(new Variable(), text);
        }

        public static Variable GetVariable(Variable variable, string text)
        {
            // The binding parser is tried only when the prefix check passes; otherwise, or if
            // parsing fails, the legacy colon split below is used.
            if (IsBindingCandidate(text)
                && DravaZo.WorkflowExpressions.BindingExpressionParser.TryParseBody(text, out DravaZo.WorkflowExpressions.BindingExpression bindingExpression))
            {
                variable.bindingExpression = bindingExpression;
                // The raw text is kept as the name first, so an invalid expression still carries
                // its original text.
                variable.Name = text;
                if (!bindingExpression.IsValid)
                {
                    return variable;
                }

                // Copies the expression's formatter options onto this variable's fields, so the
                // shared formatting methods can use them.
                variable.bindingFormatterAdapter = BindingLegacyFormatterAdapter.ParseAndApply(bindingExpression.FormatterText, variable);
                // Rebuilds the name from the path, source activity ID and role only; the formatter
                // part now lives in the option fields.
                variable.Name = DravaZo.WorkflowExpressions.BindingExpression.Create(
                    bindingExpression.Path,
                    bindingExpression.SourceActivityId,
                    bindingExpression.Role).RawBody;
                return variable;
            }

            // For example, "Name:Truncate(10):UpperCase" splits into the name plus two segments. A
            // colon inside a format such as "HH:mm" splits too, but the default case below joins
            // those pieces back with ":".
            string[] textsArray = text.Split(':');

            for (int i = 0; i < textsArray.Length; i++)
            {
                string textPart = textsArray[i];

                if (i == 0)//Name is always first followed by "functions"
                {
                    variable.Name = textPart;

                    //Name might have a callee ID eg "XXX RetVal[1]" 
                    //where "XXX" is the callee ID - used to replace the full HL7 message with a formatted string
                    if (textPart.Length >= 36)
                    {
                        Guid calleeId = Guid.Empty;
                        Guid.TryParse(textPart.Substring(0, 36), out calleeId);

                        if (calleeId != Guid.Empty)
                        {
                            variable.IsActivityBinding = true;
                        }
                    }
                }
                else
                {
                    ApplyLegacyFormatterSegment(variable, textPart);
                }
            }

            return variable;
        }

        /// <summary>
        /// Prefix and suffix checks ignore case, but the keyword switch at the end matches exactly.
        /// So "uppercase" ends up as part of Format rather than setting TextFormat. A "Truncate…)"
        /// segment that matches neither truncate form is dropped.
        /// </summary>
        internal static void ApplyLegacyFormatterSegment(Variable variable, string function)
        {
            if (function.StartsWith("Truncate", StringComparison.InvariantCultureIgnoreCase) && function.EndsWith(")", StringComparison.Ordinal))
            {
                if (function.StartsWith("TruncateWithDotDotDot(", StringComparison.InvariantCultureIgnoreCase))
                {
                    int length = 0;
                    // 22 is the length of "TruncateWithDotDotDot(". For
                    // "TruncateWithDotDotDot(20)" (25 characters), Substring(22, 2) gives "20".
                    string lengthString = function.Substring(22, function.Length - 23);
                    int.TryParse(lengthString, out length);

                    // A zero, negative or unparsable length leaves both the truncation mode and
                    // TruncationLength unchanged.
                    if (length > 0)
                    {
                        variable.TruncationLength = length;
                        variable.Truncation = Truncation.TruncateWithDotDotDot;
                    }
                }
                else if (function.StartsWith("Truncate(", StringComparison.InvariantCultureIgnoreCase))
                {
                    int length = 0;
                    // 9 is the length of "Truncate(". "Truncate(10)" (12 characters) gives
                    // Substring(9, 2) = "10".
                    var lengthString = function.Substring(9, function.Length - 10);
                    int.TryParse(lengthString, out length);

                    if (length > 0)
                    {
                        variable.TruncationLength = length;
                        variable.Truncation = Truncation.Truncate;
                    }
                }
            }
            else if (function.StartsWith("Padding(", StringComparison.InvariantCultureIgnoreCase) && function.EndsWith(")", StringComparison.Ordinal))
            {
                int length = 0;
                // 8 is the length of "Padding(". A non-positive or unparsable length resets
                // padding to 0, which turns it off.
                string lengthString = function.Substring(8, function.Length - 9);
                int.TryParse(lengthString, out length);

                if (length > 0)
                {
                    variable.PaddingLength = length;
                }
                else
                {
                    variable.PaddingLength = 0;
                }
            }
            else if (function.StartsWith("Remove(", StringComparison.InvariantCultureIgnoreCase) && function.EndsWith(")", StringComparison.Ordinal))
            {
                // The text is kept exactly as written; escapes such as \n are only turned into
                // control characters when the value is processed.
                variable.Remove = function.Substring(7, function.Length - 8);
            }
            else if (function.StartsWith("Lookup(", StringComparison.InvariantCultureIgnoreCase) && function.EndsWith(")", StringComparison.Ordinal))
            {
                variable.Lookup = function.Substring(7, function.Length - 8);
            }
            else if (function.StartsWith("Replace(", StringComparison.InvariantCultureIgnoreCase) && function.EndsWith(")", StringComparison.Ordinal))
            {
                // The inner text is "find,replacement". The first comma splits them, so "a,b,c"
                // finds "a" and replaces it with "b,c".
                string text = function.Substring(8, function.Length - 9);
                string replaceWithText = "";
                int index = 0;

                // A leading ",," means "find a comma". For example, "Replace(,,;)" finds "," and
                // replaces it with ";".
                if (text.StartsWith(",,", StringComparison.Ordinal))
                {
                    if (text.Length > 2)
                    {
                        replaceWithText = text.Substring(2);
                    }
                    else
                    {
                        replaceWithText = "";
                    }

                    text = ",";
                }
                else
                {
                    index = text.IndexOf(",", StringComparison.Ordinal);

                    // With no comma (-1), or a comma in the first position (0), the search text
                    // becomes empty, which FormatTextValue treats as no replacement.
                    if (index > 0)
                    {
                        if (text.Length > index)
                        {
                            replaceWithText = text.Substring(index + 1);
                            text = text.Substring(0, index);
                        }
                    }
                    else
                    {
                        text = "";
                    }
                }

                variable.Replace = text;
                variable.ReplaceWith = replaceWithText;
            }
            else
            {
                // These names match case-sensitively. Any unmatched segment falls through to the
                // default case and becomes part of Format.
                switch (function)
                {
                    case "HL7Encode":
                        variable.Encoding = Encodings.HL7Encode;
                        break;
                    case "HL7QuotesEncode":
                        variable.Encoding = Encodings.HL7QuotesEncode;
                        break;
                    case "XMLEncode":
                        variable.Encoding = Encodings.XMLEncode;
                        break;
                    case "CSVEncode":
                        variable.Encoding = Encodings.CSVEncode;
                        break;
                    case "JSONEncode":
                        variable.Encoding = Encodings.JSONEncode;
                        break;
                    case "HL7Decode":
                        variable.Encoding = Encodings.HL7Decode;
                        break;
                    case "HL7QuotesDecode":
                        variable.Encoding = Encodings.HL7QuotesDecode;
                        break;
                    case "XMLDecode":
                        variable.Encoding = Encodings.XMLDecode;
                        break;
                    case "Base64Encode":
                        variable.Encoding = Encodings.Base64Encode;
                        break;
                    case "Base64Decode":
                        variable.Encoding = Encodings.Base64Decode;
                        break;
                    case "URLEncode":
                        variable.Encoding = Encodings.URLEncode;
                        break;
                    case "URLDecode":
                        variable.Encoding = Encodings.URLDecode;
                        break;
                    case "LowerCase":
                        variable.TextFormat = TextFormats.LowerCase;
                        break;
                    case "UpperCase":
                        variable.TextFormat = TextFormats.UpperCase;
                        break;
                    case "TitleCase":
                        variable.TextFormat = TextFormats.TitleCase;
                        break;
                    case "McNameCase":
                        variable.TextFormat = TextFormats.McNameCase;
                        break;

                    case "Trim":
                        variable.Truncation = Truncation.Trim;
                        break;

                    // An empty segment, from "::" or a trailing colon, changes nothing.
                    case "":
                        break;

                    // Joining with ":" restores formats that contained colons. For example, the
                    // segments "HH" and "mm" give Format "HH:mm".
                    default:
                        if (string.IsNullOrEmpty(variable.Format))
                        {
                            variable.Format = function;
                        }
                        else
                        {
                            variable.Format = variable.Format + ":" + function;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// "Binding", "Binding:x" and "Binding[x]" qualify in any case, but "Bindings" does not,
        /// because the character after the prefix must be ':' or '['.
        /// </summary>
        private static bool IsBindingCandidate(string text)
        {
            return text != null
                && text.Length >= BindingPrefix.Length
                && text.StartsWith(BindingPrefix, StringComparison.OrdinalIgnoreCase)
                && (text.Length == BindingPrefix.Length || text[BindingPrefix.Length] == ':' || text[BindingPrefix.Length] == '[');
        }

        internal string ProcessValue(bool value)
        {
            return ProcessFormat(value, this);
        }

        /// <summary>
        /// When no Format is set, the DateTime path writes defaultFormat into this variable's
        /// Format, so later calls see it as set.
        /// </summary>
        internal string ProcessValue(DateTime value, string defaultFormat)
        {
            return ProcessFormat(value, defaultFormat, this);
        }

        internal string ProcessValue(int value)
        {
            return ProcessFormat(value, this);
        }

        internal string ProcessValue(decimal value)
        {
            return ProcessFormat(value, this);
        }

        internal string ProcessValue(string value)
        {
            return ProcessFormat(value, this);
        }

        /// <summary>
        /// An empty formatter returns the value untouched. Otherwise a throwaway Variable is set up
        /// from the formatter text and the value goes through the string path.
        /// </summary>
        internal static string ProcessBindingValue(string value, string formatterText)
        {
            if (string.IsNullOrEmpty(formatterText))
            {
                return value;
            }

            Variable bindingVariable = new Variable();
            BindingLegacyFormatterAdapter.Apply(formatterText, bindingVariable);
            return bindingVariable.ProcessValue(value);
        }


        /// <summary>
        /// Without a format, a bool becomes "True" or "False". A format is inserted into the
        /// composite string "{0:format}". The result then gets text formatting and encoding.
        /// </summary>
        public static string ProcessFormat(bool value, IValueCanBeFormatted valueCanBeFormatted)
        {
            ValidateTraceFormat(valueCanBeFormatted);

            string result = value.ToString();

            if (valueCanBeFormatted.hasFormat)
            {
                result = string.Format("{0:" + valueCanBeFormatted.Format + "}", value);
            }

            result = FormatTextValue(result, valueCanBeFormatted);
            result = EncodeValue(result, valueCanBeFormatted);

            return result;
        }

        /// <summary>
        /// Dates only get the format and encoding; FormatTextValue is not applied, so truncation,
        /// case, replace and padding have no effect on them.
        /// </summary>
        public static string ProcessFormat(DateTime value, string defaultFormat, IValueCanBeFormatted valueCanBeFormatted)
        {
            ValidateTraceFormat(valueCanBeFormatted);
            
            if (!valueCanBeFormatted.hasFormat)
            {
                //no format given, so use the one in the message.
                valueCanBeFormatted.Format = defaultFormat;
            }

            return EncodeValue(
                    string.Format("{0:" + valueCanBeFormatted.Format + "}", value),
                    valueCanBeFormatted);
        }

        /// <summary>
        /// Ints skip FormatTextValue, so, for example, Padding(5) on 42 still gives "42".
        /// </summary>
        public static string ProcessFormat(int value, IValueCanBeFormatted valueCanBeFormatted)
        {
            ValidateTraceFormat(valueCanBeFormatted);
            
            string result = value.ToString();

            if (valueCanBeFormatted.hasFormat)
            {
                result = string.Format("{0:" + valueCanBeFormatted.Format + "}", value);
            }

            result = EncodeValue(result, valueCanBeFormatted);

            return result;
        }

        /// <summary>
        /// Like the int path, decimals get only the format and encoding.
        /// </summary>
        public static string ProcessFormat(decimal value, IValueCanBeFormatted valueCanBeFormatted)
        {
            ValidateTraceFormat(valueCanBeFormatted);
            
            string result = value.ToString();

            if (valueCanBeFormatted.hasFormat)
            {
                result = string.Format("{0:" + valueCanBeFormatted.Format + "}", value);
            }

            result = EncodeValue(result, valueCanBeFormatted);

            return result;
        }

        public static string ProcessFormat(string value, IValueCanBeFormatted valueCanBeFormatted)
        {
            
            ValidateTraceFormat(valueCanBeFormatted);
            // The input length is checked before any formatting, so an oversized value is handled
            // before work is spent on it.
            WorkflowTraceRuntimePolicyContext.CheckTextLength(value?.Length ?? 0);
            string result = value;

            if (valueCanBeFormatted.hasFormat)
            {
                // Strings use Helpers.FormatString instead of a composite format string.
                result = DravaZo.Helpers.FormatString(value, valueCanBeFormatted.Format);
                
            }

            result = FormatTextValue(result, valueCanBeFormatted);
            result = EncodeValue(result, valueCanBeFormatted);

            return result;
        }

        /// <summary>
        /// Does nothing outside simulation-only execution. Under simulation it checks the padding
        /// width and rejects any format over 256 characters, any format containing braces (which
        /// would change the "{0:…}" composite string), and any letter-plus-digits format whose
        /// number is above 262144 or does not fit an int. For example, "N2" passes, while "N300000"
        /// and "N99999999999" throw.
        /// </summary>
        private static void ValidateTraceFormat(IValueCanBeFormatted formatting)
        {
            if (!WorkflowTraceRuntimePolicyContext.IsSimulationOnlyExecution)
            {
                return;
            }

            WorkflowTraceRuntimePolicyContext.CheckTextLength(formatting.PaddingLength);
            string format = formatting.Format ?? string.Empty;
            var extension = format.IndexOfAny(new[] { '{', '}' }) >= 0
                || (format.Length > 1
                    && char.IsLetter(format[0])
                    && format.Skip(1).All(char.IsDigit)
                    && (!int.TryParse(format.Substring(1), out int precision) || precision > 262144));
            if (format.Length > 256 || extension)
            {
                throw new WorkflowTracePolicyException("This format exceeds the simulated trace limits.");
            }
        }

        /// <summary>
        /// Steps run in a fixed order: case, truncation, remove, replace, lookup, then padding. A
        /// null value skips every step, including padding, and null is returned.
        /// </summary>
        public static string FormatTextValue(string value, IValueCanBeFormatted valueCanBeFormatted)
        {
            ValidateTraceFormat(valueCanBeFormatted);
            WorkflowTraceRuntimePolicyContext.CheckTextLength(value?.Length ?? 0);
            if (value != null)
            {
                if (valueCanBeFormatted.TextFormat != TextFormats.None)
                {
                    switch (valueCanBeFormatted.TextFormat)
                    {
                        case TextFormats.None:
                            break;
                        case TextFormats.LowerCase:
                            value = value.ToLower();
                            break;
                        case TextFormats.UpperCase:
                            value = value.ToUpper();
                            break;
                        case TextFormats.TitleCase:
                            value = Helpers.TitleCase(value);
                            break;
                        case TextFormats.McNameCase:
                            value = Helpers.McNameCase(value);
                            break;
                    }
                }

                if (valueCanBeFormatted.Truncation != Truncation.None)
                {
                    switch (valueCanBeFormatted.Truncation)
                    {
                        case Truncation.None:
                            break;
                        case Truncation.Truncate:
                            //Substring will not increase the length of the string.
                            value = value.Length > valueCanBeFormatted.TruncationLength ? value.Substring(0, valueCanBeFormatted.TruncationLength) : value;
                            break;
                        case Truncation.TruncateWithDotDotDot:
                            // Keeps three characters for the dots. A length of 10 passes 7 to
                            // TruncateString, and Math.Max stops lengths under 3 from going
                            // negative.
                            value = Helpers.TruncateString(value, Math.Max(0, valueCanBeFormatted.TruncationLength - 3));
                            break;
                        case Truncation.Trim:
                            value = value.Trim();
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(valueCanBeFormatted.Remove))
                {
                    // Removal ignores case and happens after the escapes \r, \n and \t are turned
                    // into real characters.
                    value = value
                        .Replace(ReplaceTabAndEnter(valueCanBeFormatted.Remove), "", StringComparison.InvariantCultureIgnoreCase);
                }

                if (!string.IsNullOrEmpty(valueCanBeFormatted.Replace))
                {
                    string replacementText = valueCanBeFormatted.ReplaceWith ?? "";
                    // Checks the worst-case growth before replacing: length times replacement
                    // length, with a minimum of 1. For example, 1000 characters with a 4-character
                    // replacement checks 4000.
                    WorkflowTraceRuntimePolicyContext.CheckTextLength((long)value.Length * Math.Max(1, replacementText.Length));
                    value = value
                        .Replace(
                            ReplaceTabAndEnter(valueCanBeFormatted.Replace),
                            ReplaceTabAndEnter(replacementText),
                            StringComparison.InvariantCultureIgnoreCase);
                }

                if (!string.IsNullOrEmpty(valueCanBeFormatted.Lookup))
                {
                    // The policy context is consulted before the lookup table is read.
                    WorkflowTraceRuntimePolicyContext.RejectExternalAccess("lookup tables");
                    value = LookupTables.LookupTables.Instance.GetValue(valueCanBeFormatted.Lookup, value);
                }
            }

            //pad with 0's after all other functions.
            if (valueCanBeFormatted.PaddingLength > 0 && value != null && value != "" && value != Convert.ToString("\""))
            {
                // Null, empty and a lone double-quote are not padded; values already at or over
                // the width stay as they are. For example, "42" with width 5 becomes "00042".
                value = value.PadLeft(valueCanBeFormatted.PaddingLength, '0');
            }

            return value;
        }
        
        /// <summary>
        /// Turns the two-character sequences \r, \n and \t into real control characters; Remove,
        /// Replace and ReplaceWith all go through this.
        /// </summary>
        private static string ReplaceTabAndEnter(string text)
        {
            if (text.Contains("\\r"))
            {
                text = text.Replace("\\r", "\r");
            }
            if (text.Contains("\\n"))
            {
                text = text.Replace("\\n", "\n");
            }
            if (text.Contains("\\t"))
            {
                text = text.Replace("\\t", "\t");
            }

            return text;
        }
        
        /// <summary>
        /// At most one encoding is applied, and each case returns its result directly. JSONEncode
        /// returns a quoted JSON string literal, quotes included.
        /// </summary>
        public static string EncodeValue(string value, IValueCanBeFormatted valueCanBeFormatted)
        {
            WorkflowTraceRuntimePolicyContext.CheckTextLength(value?.Length ?? 0);
            if (valueCanBeFormatted.Encoding != Encodings.None)
            {
                switch (valueCanBeFormatted.Encoding)
                {
                    case Encodings.None:
                        break;

                    case Encodings.HL7Encode:
                        return Helpers.HL7Encode(value);

                    case Encodings.HL7QuotesEncode:
                        return Helpers.HL7QuotesEncode(value);

                    case Encodings.XMLEncode:
                        return System.Security.SecurityElement.Escape(value);

                    case Encodings.CSVEncode:
                        return Helpers.CSVEncode(value);

                    case Encodings.JSONEncode:
                        return Newtonsoft.Json.JsonConvert.ToString(value);

                    case Encodings.Base64Encode:
                        return Helpers.Base64Encode(value);

                    case Encodings.HL7Decode:
                        return Helpers.HL7Decode(value);

                    case Encodings.HL7QuotesDecode:
                        return Helpers.HL7QuotesDecode(value);

                    case Encodings.XMLDecode:
                        return System.Net.WebUtility.HtmlDecode(value);

                    case Encodings.Base64Decode:
                        return Helpers.Base64Decode(value);

                    case Encodings.URLEncode:
                        return Uri.EscapeDataString(value);

                    case Encodings.URLDecode:
                        return Uri.UnescapeDataString(value);
                }
            }
            return value;
        }

        /// <summary>
        /// A binding that is invalid, or whose options are unchanged, returns its original
        /// expression. Otherwise the formatter text is rebuilt from the current fields, and an
        /// empty result removes the formatter.
        /// </summary>
        public override string ToString()
        {
            if (bindingExpression != null)
            {
                if (!bindingExpression.IsValid || !bindingFormatterAdapter.HasChanges(this))
                {
                    return bindingExpression.ToExpression();
                }

                string formatterText = bindingFormatterAdapter.BuildFormatterText(this);
                DravaZo.WorkflowExpressions.BindingExpression newExpression = formatterText.Length == 0
                    ? bindingExpression.WithoutFormatter()
                    : bindingExpression.WithFormatter(formatterText);
                return newExpression.ToExpression();
            }

            string canonicalFormatterSuffix = GetCanonicalFormatterSuffix();
            return "${" + Name + canonicalFormatterSuffix + "}";
        }

        /// <summary>
        /// Segments always come out in a fixed order, with encoding first and Format last, whatever
        /// order they were parsed in. Replace of "," with ";" is written as "Replace(,,;)", which
        /// parses back to the same fields.
        /// </summary>
        private string GetCanonicalFormatterSuffix()
        {
            return
                (Encoding != Encodings.None ? ":" + Helpers.GetEnumDescription(Encoding) : "")
                + (TextFormat != TextFormats.None ? ":" + Helpers.GetEnumDescription(TextFormat) : "")
                + (Truncation != Truncation.None ? ":" + Helpers.GetEnumDescription(Truncation) + (Truncation == Truncation.Trim ? "" : "(" + TruncationLength.ToString() + ")") : "")
                + (PaddingLength > 0 ? ":Padding(" + PaddingLength.ToString() + ")" : "")
                + (!string.IsNullOrEmpty(Remove) ? ":Remove(" + Remove + ")" : "")
                + (!string.IsNullOrEmpty(Replace) ? ":Replace(" + Replace + "," + ReplaceWith + ")" : "")
                + (!string.IsNullOrEmpty(Lookup) ? ":Lookup(" + Lookup + ")" : "")
                + (!string.IsNullOrEmpty(Format) ? ":" + Format : "")
            ;
        }
    }
}
