/*
 * Parses and builds ${Binding...} placeholder bodies. TryParseBody checks the prefix, reads up to
 * two bracket groups (a GUID source first, then a role), requires ':' and lets FindPathEnd split
 * the path from the formatter, returning errors inside the expression instead of throwing. Build
 * writes the canonical body from its parts, and WithFormatter and WithoutFormatter return new
 * expressions through it.
 */
using System;
using System.Text;

namespace DravaZo.WorkflowExpressions
{
    /// <summary>
    /// Which message of the source activity a Binding reads: a receiver's request (received) or response,
    /// a sender's message (sent) or response. Unspecified lets the resolver pick the default.
    /// </summary>
    public enum BindingMessageRole
    {
        Unspecified,
        Request,
        Response,
        Message
    }

    /// <summary>
    /// One parsed ${Binding...} placeholder body:
    ///   Binding[:|[source]|[role]|[source][role]]:path[:formatter]
    /// source is an activity id (GUID); role is received, sent or response. The path ends at the first ':'
    /// outside brackets, parentheses and quotes (an "xpath:" or "newtonsoft:" prefix belongs to the path);
    /// the rest is the formatter text (the legacy ${Name:fn:fn} segments).
    /// </summary>
    public sealed class BindingExpression
    {
        private BindingExpression() { }

        public bool IsValid => ParseError == null;
        public string ParseError { get; private set; }
        public Guid? SourceActivityId { get; private set; }
        public bool HasExplicitSourceActivityId => SourceActivityId.HasValue;
        public BindingMessageRole Role { get; private set; }
        public string Path { get; private set; } = string.Empty;
        public string FormatterText { get; private set; } = string.Empty;
        /// <summary>The placeholder text without ${ and }.</summary>
        public string RawBody { get; private set; }

        /// <summary>
        /// A parsed expression returns its input text unchanged, case and spacing included; a built
        /// one returns the canonical form Build wrote.
        /// </summary>
        public string ToExpression() => "${" + RawBody + "}";

        public static BindingExpression Create(string path, Guid? sourceActivityId, BindingMessageRole role) => Build(path, sourceActivityId, role, string.Empty);

        public BindingExpression WithFormatter(string formatterText) => Build(Path, SourceActivityId, Role, formatterText ?? string.Empty);

        public BindingExpression WithoutFormatter() => Build(Path, SourceActivityId, Role, string.Empty);

        private static BindingExpression Build(string path, Guid? source, BindingMessageRole role, string formatterText)
        {
            // Example: path PID.5, role Response and formatter upper give
            // Binding[response]:PID.5:upper. A source GUID goes first, in the hyphenated D form
            // without braces.
            var body = new StringBuilder(BindingExpressionParser.Prefix);
            if (source.HasValue)
                body.Append('[').Append(source.Value.ToString("D")).Append(']');
            if (role != BindingMessageRole.Unspecified)
                body.Append('[').Append(RoleName(role)).Append(']');
            body.Append(':').Append(path ?? string.Empty);
            // formatterText must not be null here: Create and WithoutFormatter pass an empty
            // string, and WithFormatter maps null to one.
            if (formatterText.Length > 0)
                body.Append(':').Append(formatterText);
            var expression = new BindingExpression { SourceActivityId = source, Role = role, Path = path ?? string.Empty, FormatterText = formatterText, RawBody = body.ToString() };
            // An empty path still yields an expression with a body, but IsValid is false, matching
            // what the parser reports for the same text.
            if (expression.Path.Length == 0)
                expression.ParseError = "The Binding has no path.";
            return expression;
        }

        /// <summary>
        /// TryParseRole also accepts request and message, so rebuilding a parsed expression writes
        /// these names instead. Unspecified maps to empty, but Build never writes it.
        /// </summary>
        internal static string RoleName(BindingMessageRole role) => role switch
        {
            BindingMessageRole.Request => "received",
            BindingMessageRole.Message => "sent",
            BindingMessageRole.Response => "response",
            _ => string.Empty
        };

        internal static BindingExpression Parsed(string rawBody, Guid? source, BindingMessageRole role, string path, string formatterText, string error) =>
            new BindingExpression { RawBody = rawBody, SourceActivityId = source, Role = role, Path = path ?? string.Empty, FormatterText = formatterText ?? string.Empty, ParseError = error };
    }

    public static class BindingExpressionParser
    {
        internal const string Prefix = "Binding";

        /// <summary>
        /// False when the text is not a Binding at all (it does not start with "Binding" followed by the end,
        /// ':' or '['). Otherwise true, with an expression whose IsValid/ParseError tell whether it parsed.
        /// </summary>
        public static bool TryParseBody(string text, out BindingExpression expression)
        {
            expression = null;
            // The prefix match ignores case. Bindings:x is rejected because the character after
            // the prefix is s, while the bare text Binding passes here and then fails the ':'
            // check.
            if (text == null || !text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                || (text.Length > Prefix.Length && text[Prefix.Length] != ':' && text[Prefix.Length] != '['))
                return false;

            int index = Prefix.Length;
            Guid? source = null;
            BindingMessageRole role = BindingMessageRole.Unspecified;
            string error = null;
            // bracket counts the groups read, and only the first may be a GUID. [sent][id] fails
            // because a role is already set, a third group fails on bracket > 1, and a GUID in the
            // second group fails as an unknown role. The first ']' closes a group, so groups
            // cannot nest.
            for (int bracket = 0; error == null && index < text.Length && text[index] == '['; bracket++)
            {
                int close = text.IndexOf(']', index);
                if (close < 0) { error = "A '[' of the Binding is not closed."; break; }
                string part = text.Substring(index + 1, close - index - 1).Trim();
                index = close + 1;
                if (bracket == 0 && Guid.TryParse(part, out Guid id)) source = id;
                else if (bracket > 1 || role != BindingMessageRole.Unspecified) error = "A Binding takes at most an activity id and then a role in brackets.";
                else if (!TryParseRole(part, out role)) error = $"'{part}' is not an activity id or a role (received, sent, response).";
            }
            if (error == null && (index >= text.Length || text[index] != ':'))
                error = "A Binding needs ':' followed by a path.";
            if (error != null)
            {
                // A malformed Binding still returns true, with an empty path and the error, so
                // callers can tell text that is not a Binding from a broken one.
                expression = BindingExpression.Parsed(text, source, role, string.Empty, string.Empty, error);
                return true;
            }

            // Example: Binding:xpath:/a[b:c]/d:upper gives the location xpath:/a[b:c]/d:upper.
            // FindPathEnd skips the xpath: prefix, ignores the ':' inside brackets and returns 15,
            // so the path is xpath:/a[b:c]/d and the formatter is upper.
            string location = text.Substring(index + 1);
            int end = FindPathEnd(location);
            string path = location.Substring(0, end).Trim();
            // Only the path is trimmed; the formatter text keeps its spacing.
            string formatter = end < location.Length ? location.Substring(end + 1) : string.Empty;
            expression = BindingExpression.Parsed(text, source, role, path, formatter, path.Length == 0 ? "The Binding has no path." : null);
            return true;
        }

        private static bool TryParseRole(string text, out BindingMessageRole role)
        {
            switch (text.ToLowerInvariant())
            {
                case "received": case "request": role = BindingMessageRole.Request; return true;
                case "sent": case "message": role = BindingMessageRole.Message; return true;
                case "response": role = BindingMessageRole.Response; return true;
                default: role = BindingMessageRole.Unspecified; return false;
            }
        }

        private static int FindPathEnd(string location)
        {
            int start = 0;
            foreach (string pathPrefix in new[] { "xpath:", "newtonsoft:" })
            {
                if (location.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase))
                    start = pathPrefix.Length;
            }
            int depth = 0;
            char quote = '\0';
            for (int i = start; i < location.Length; i++)
            {
                char c = location[i];
                // Inside quotes only the matching quote character counts, so an unclosed quote
                // makes the rest of the text path. A ']' or ')' with no open partner is skipped.
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[' || c == '(') depth++;
                else if ((c == ']' || c == ')') && depth > 0) depth--;
                else if (c == ':' && depth == 0) return i;
            }
            // No ':' at depth zero means the whole location is the path and the formatter is
            // empty.
            return location.Length;
        }
    }
}
