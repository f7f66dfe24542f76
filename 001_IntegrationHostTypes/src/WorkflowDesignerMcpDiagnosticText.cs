/*
 * Cleans diagnostic text in three ways, with no shared mutable state beyond static compiled
 * regexes. Redact flattens the text to one line and returns only the replacement word if anything
 * looks sensitive; otherwise it cuts the text to a fixed length. RedactOperationalText checks a
 * narrower credential pattern first and then falls back to Redact. RedactCredentialValues instead
 * rewrites the text in place: each sensitive match is rebuilt by RedactSensitiveCapture, which
 * keeps its prefix and suffix but reduces the value to its ${...} placeholders. JWT-shaped tokens
 * and private-key blocks are then deleted outright.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpDiagnosticText
    {
        /// <summary>
        /// Applied only when nothing sensitive is found; a clean 600-character text comes back as
        /// its first 512 characters.
        /// </summary>
        private const int MaximumFallbackLength = 512;
        private const string SensitiveValueNamePattern = "(?:authorization|proxy-authorization|connection\\s*string|connectionstring|credential|password|passwd|pwd|secret|token|api[-_ ]?key|account[-_ ]?key|sharedaccesskey|sharedaccesssignature|client[-_ ]?secret|access[-_ ]?token|user\\s*id|userid|uid)";
        /// <summary>
        /// Omits the connection-string names, which ConnectionStringLinePattern already blanks to
        /// the end of the line; here the value would stop at the first ';'.
        /// </summary>
        private const string SensitiveAssignmentNamePattern = "(?:authorization|proxy-authorization|credential|password|passwd|pwd|secret|token|api[-_ ]?key|account[-_ ]?key|sharedaccesskey|sharedaccesssignature|client[-_ ]?secret|access[-_ ]?token|user\\s*id|userid|uid)";
        /// <summary>
        /// Three dot-separated runs of at least 8 URL-safe characters that touch no further such
        /// characters, so aaaaaaaa.bbbbbbbb.cccccccc matches but a.b.c does not.
        /// </summary>
        private static readonly Regex JwtPattern = new Regex(@"(?<![A-Za-z0-9_-])[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}(?![A-Za-z0-9_-])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// A key of 2–31 characters, '=', and a value that must end in ';', so "Server=x;" matches
        /// but a lone "Server=x" does not.
        /// </summary>
        private static readonly Regex ConnectionStringPattern = new Regex(@"(?:^|;)\s*[A-Za-z][A-Za-z0-9 _-]{1,30}\s*=\s*[^;]+;", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matched as case-insensitive substrings, so words that merely contain a marker, such as
        /// "tokenizer", also hide the whole text.
        /// </summary>
        private static readonly string[] SensitiveMarkers = new[] { "authorization", "bearer ", "connectionstring", "credential", "password", "passwd", "pwd=", "secret", "token", "api-key", "apikey", "accountkey", "sharedaccesssignature", "user id=", "uid=", "msh|", "pid|", "obr|", "obx|" };
        /// <summary>
        /// Matches ${...} with 1–128 characters inside and no braces or line breaks.
        /// </summary>
        private static readonly Regex VariablePlaceholderPattern = new Regex(@"\$\{[^{}\r\n]{1,128}\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// The value group steps over backslash escapes, so an escaped quote does not end the value
        /// early.
        /// </summary>
        private static readonly Regex DoubleQuotedSensitivePropertyPattern = new Regex("(?<prefix>\"\\s*" + SensitiveValueNamePattern + "\\s*\"\\s*:\\s*\")(?<value>(?:\\\\.|[^\"\\\\])*)(?<suffix>\")", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex SingleQuotedSensitivePropertyPattern = new Regex("(?<prefix>'\\s*" + SensitiveValueNamePattern + "\\s*'\\s*:\\s*')(?<value>(?:\\\\.|[^'\\\\])*)(?<suffix>')", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex DoubleQuotedSensitiveAttributePattern = new Regex("(?<prefix>\\b" + SensitiveValueNamePattern + "\\s*=\\s*\")(?<value>[^\"]*)(?<suffix>\")", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex SingleQuotedSensitiveAttributePattern = new Regex("(?<prefix>\\b" + SensitiveValueNamePattern + "\\s*=\\s*')(?<value>[^']*)(?<suffix>')", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The closing tag must repeat the opening tag name; the lazy, Singleline value stops at
        /// the first such close, even across lines.
        /// </summary>
        private static readonly Regex SensitiveXmlElementPattern = new Regex("(?<prefix><(?<tag>(?:[A-Za-z_][\\w.-]*:)?" + SensitiveValueNamePattern + ")\\b[^>]*>)(?<value>.*?)(?<suffix></\\k<tag>\\s*>)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex SensitiveHeaderPattern = new Regex("(?<prefix>\\b(?:authorization|proxy-authorization|x-api-key|api-key)\\s*:\\s*)(?<value>[^\\r\\n]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex ConnectionStringLinePattern = new Regex("(?<prefix>\\b(?:connection\\s*string|connectionstring)\\s*=\\s*)(?<value>[^\\r\\n]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// The value stops at ';', line breaks, '&amp;', angle brackets and quotes, so only one
        /// pair of a query string or connection string is blanked.
        /// </summary>
        private static readonly Regex SensitiveAssignmentPattern = new Regex("(?<prefix>\\b" + SensitiveAssignmentNamePattern + "\\s*=\\s*)(?<value>[^;\\r\\n&<>\"']*)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Needs at least 8 value characters, so "Basic auth" is left alone.
        /// </summary>
        private static readonly Regex BearerOrBasicValuePattern = new Regex("(?<prefix>\\b(?:Bearer|Basic)\\s+)(?<value>[A-Za-z0-9._~+/=-]{8,})", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Blanks user:password between the scheme and '@' while keeping the host.
        /// </summary>
        private static readonly Regex UriUserInfoPattern = new Regex("(?<prefix>\\b[a-z][a-z0-9+.-]{1,15}://)(?<value>[^/@\\s]+:[^/@\\s]+)(?<suffix>@)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Regex PrivateKeyPattern = new Regex("-----BEGIN(?: [A-Z0-9]+)? PRIVATE KEY-----.*?-----END(?: [A-Z0-9]+)? PRIVATE KEY-----", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex OperationalCredentialPattern = new Regex("\\b(?:connection\\s+string\\s*[:=]|api[_ ]key\\s*[:=]|(?:data\\s+source|server|database|initial\\s+catalog)\\s*=\\s*[^;\\r\\n]+;)|\\b[a-z][a-z0-9+.-]*://[^/@\\s]+:[^/@\\s]+@|-----BEGIN(?: [A-Z0-9]+)? PRIVATE KEY-----", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        public static string Redact(string value, string redactedValue = "[REDACTED]")
        {
            // Null becomes empty; blank and whitespace-only lines are dropped, so an empty input
            // returns an empty string.
            var sanitizedLines = (value ?? string.Empty)
                .Split(new[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0);
            // The checks and the length cut run on this single space-joined line, so the result
            // never holds line breaks.
            var text = string.Join(" ", sanitizedLines);
            if (SensitiveMarkers.Any(marker => text.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase) >= 0) ||
                JwtPattern.IsMatch(text) ||
                ConnectionStringPattern.IsMatch(text))
            {
                return redactedValue;
            }

            return text.Length <= MaximumFallbackLength ? text : text.Substring(0, MaximumFallbackLength);
        }

        public static string RedactOperationalText(string value)
        {
            // Null skips the pattern check and reaches Redact, which returns an empty string.
            return value != null && OperationalCredentialPattern.IsMatch(value) ? "[REDACTED]" : Redact(value);
        }

        public static string RedactCredentialValues(string value)
        {
            var text = value ?? string.Empty;
            if (text.Length == 0)
            {
                return string.Empty;
            }
            // Order matters: the quoted forms run before SensitiveAssignmentPattern, which would
            // stop at the opening quote and leave the quoted value in place.
            foreach (var pattern in new[] { DoubleQuotedSensitivePropertyPattern, SingleQuotedSensitivePropertyPattern, DoubleQuotedSensitiveAttributePattern, SingleQuotedSensitiveAttributePattern, SensitiveXmlElementPattern, SensitiveHeaderPattern, ConnectionStringLinePattern, SensitiveAssignmentPattern, BearerOrBasicValuePattern, UriUserInfoPattern })
            {
                text = pattern.Replace(text, RedactSensitiveCapture);
            }
            // Deleted rather than reduced, so placeholders inside a token are not kept.
            text = JwtPattern.Replace(text, string.Empty);
            return PrivateKeyPattern.Replace(text, string.Empty);
        }

        private static string RedactSensitiveCapture(Match match)
        {
            var value = match.Groups["value"].Value;
            // Patterns without a suffix group give an empty suffix. Example:
            // Password=abc${db.pass} becomes Password=${db.pass}.
            return match.Groups["prefix"].Value + ExtractVariablePlaceholders(value) + match.Groups["suffix"].Value;
        }

        public static string ExtractVariablePlaceholders(string value)
        {
            // Placeholders are joined with no separator: "x${a}y${b}" gives "${a}${b}", and null
            // gives an empty string.
            return string.Concat(VariablePlaceholderPattern.Matches(value ?? string.Empty).Cast<Match>().Select(match => match.Value));
        }
    }
}
