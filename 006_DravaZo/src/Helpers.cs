using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace DravaZo
{
    /// <summary>
    /// Shared helpers: HL7 dates (YYYY[MM[DD[HH[MM[SS[.S...]]]]]][+/-ZZZZ]) and their wording, HL7/CSV/Base64 encodings,
    /// text casing, enum descriptions, JSON files, file names and running helper programs.
    /// </summary>
    public static class Helpers
    {
        private static readonly Regex iso8601 = new Regex(@"^(\d{4})(?:(-?)(\d{2})(?:-?(\d{2})(?:(T| )?(\d{2})(?:(:?)(\d{2})(?::?(\d{2})(?:[.,](\d{1,7}))?)?)?)?)?)?(Z|[+-]\d{2}:?\d{2})?$", RegexOptions.Compiled);

        public static bool Invert(bool value, bool not)
        {
            return not ? !value : value;
        }

        /// <summary>Reads an HL7 (or ISO 8601) date/time; DateTime.MinValue when the text is not one. A time zone offset is ignored.</summary>
        public static DateTime ParseISO8601String(string value)
        {
            var match = iso8601.Match(value?.Trim() ?? "");
            if (!match.Success)
                return DateTime.MinValue;
            int Part(int group, int defaultValue) => match.Groups[group].Success ? int.Parse(match.Groups[group].Value) : defaultValue;
            try
            {
                var date = new DateTime(Part(1, 1), Part(3, 1), Part(4, 1), Part(6, 0), Part(8, 0), Part(9, 0));
                return match.Groups[10].Success ? date.AddTicks(long.Parse(match.Groups[10].Value.PadRight(7, '0'))) : date;
            }
            catch (ArgumentOutOfRangeException)
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>An HL7 date/time for display, to the precision it was given; defaultValue (else the text itself) when it is not a date.</summary>
        public static string ParseISO8601StringToString(string value, string defaultValue = null)
        {
            var date = ParseISO8601String(value);
            if (date == DateTime.MinValue)
                return defaultValue ?? value;
            var match = iso8601.Match(value.Trim());
            string format = !match.Groups[3].Success ? "yyyy" : !match.Groups[4].Success ? "MMM yyyy" : !match.Groups[6].Success ? "dd MMM yyyy" : !match.Groups[9].Success ? "dd MMM yyyy HH:mm" : "dd MMM yyyy HH:mm:ss";
            return date.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>An HL7 date/time to the second, e.g. 20240131235959.</summary>
        public static string GetIso8601String(DateTime value)
        {
            return value.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>The .NET format that writes a date/time in the same layout and precision as the text given.</summary>
        public static string GetDateFormat(string value)
        {
            var match = iso8601.Match(value?.Trim() ?? "");
            if (!match.Success)
                return "yyyyMMddHHmmss";
            var g = match.Groups;
            string dash = g[2].Value, colon = g[7].Value;
            var format = new StringBuilder("yyyy");
            if (g[3].Success) format.Append(dash + "MM");
            if (g[4].Success) format.Append(dash + "dd");
            if (g[6].Success) format.Append(g[5].Value + "HH");
            if (g[8].Success) format.Append(colon + "mm");
            if (g[9].Success) format.Append(colon + "ss");
            if (g[10].Success) format.Append('.').Append('f', g[10].Value.Length);
            return format.ToString();
        }

        public static string GetTimeAgo(string value)
        {
            var date = ParseISO8601String(value);
            return date == DateTime.MinValue ? "" : GetTimeAgo(date);
        }

        /// <summary>"5 minutes ago", "in 2 days", "just now".</summary>
        public static string GetTimeAgo(DateTime value)
        {
            var span = DateTime.Now - value;
            bool future = span < TimeSpan.Zero;
            span = span.Duration();
            if (span.TotalMinutes < 1)
                return "just now";
            string words = span.TotalHours < 1 ? Plural((int)span.TotalMinutes, "minute")
                : span.TotalDays < 1 ? Plural((int)span.TotalHours, "hour")
                : span.TotalDays < 31 ? Plural((int)span.TotalDays, "day")
                : span.TotalDays < 365 ? Plural((int)(span.TotalDays / 30.44), "month")
                : Plural((int)(span.TotalDays / 365.25), "year");
            return future ? "in " + words : words + " ago";
        }

        private static string Plural(long count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s");
        }

        /// <summary>The age in whole years today of someone born at the HL7 date given; "" when it is not a date.</summary>
        public static string GetAge(string dateOfBirth)
        {
            var born = ParseISO8601String(dateOfBirth);
            if (born == DateTime.MinValue || born > DateTime.Now)
                return "";
            var today = DateTime.Today;
            int age = today.Year - born.Year;
            if (born.Date > today.AddYears(-age))
                age--;
            return age.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"1 hour 30 minutes", "45 seconds".</summary>
        public static string GetTimeSpanWords(TimeSpan value)
        {
            value = value.Duration();
            if (value < TimeSpan.FromSeconds(1))
                return Plural((long)value.TotalMilliseconds, "millisecond");
            var parts = new[] { ((long)value.TotalDays, "day"), (value.Hours, "hour"), (value.Minutes, "minute"), (value.Seconds, "second") };
            return string.Join(" ", parts.Where(p => p.Item1 > 0).Select(p => Plural(p.Item1, p.Item2)));
        }

        /// <summary>The text cut to length characters with "..." added when it is longer.</summary>
        public static string TruncateString(this string value, int length)
        {
            if (value == null)
                return "";
            return value.Length > length ? value.Substring(0, Math.Max(0, length)) + "..." : value;
        }

        /// <summary>Escapes the HL7 delimiters (default set) and line breaks: \F\ \S\ \T\ \R\ \E\ \X0D\ \X0A\.</summary>
        public static string HL7Encode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\E\"); break;
                    case '|': sb.Append(@"\F\"); break;
                    case '^': sb.Append(@"\S\"); break;
                    case '&': sb.Append(@"\T\"); break;
                    case '~': sb.Append(@"\R\"); break;
                    case '\r': sb.Append(@"\X0D\"); break;
                    case '\n': sb.Append(@"\X0A\"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>Undoes HL7 escape sequences, including \Xhh..\ and \.br\; unknown sequences are kept.</summary>
        public static string HL7Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            return Regex.Replace(value, @"\\(F|S|T|R|E|\.br|X(?:[0-9A-Fa-f]{2})+)\\", m =>
            {
                string code = m.Groups[1].Value;
                switch (code)
                {
                    case "F": return "|";
                    case "S": return "^";
                    case "T": return "&";
                    case "R": return "~";
                    case "E": return "\\";
                    case ".br": return "\r";
                }
                var bytes = Enumerable.Range(0, (code.Length - 1) / 2).Select(i => Convert.ToByte(code.Substring(1 + i * 2, 2), 16)).ToArray();
                return Encoding.UTF8.GetString(bytes);
            });
        }

        /// <summary>HL7 encoding where an empty value becomes the HL7 null "".</summary>
        public static string HL7QuotesEncode(string value)
        {
            return string.IsNullOrEmpty(value) ? "\"\"" : HL7Encode(value);
        }

        /// <summary>HL7 decoding where the HL7 null "" becomes an empty value.</summary>
        public static string HL7QuotesDecode(string value)
        {
            return value == "\"\"" ? "" : HL7Decode(value);
        }

        /// <summary>Quotes a CSV value when it holds a comma, quote or line break, doubling its quotes.</summary>
        public static string CSVEncode(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public static string Base64Encode(string value)
        {
            return value == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static string Base64Decode(string value)
        {
            return value == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>Each word with a capital first letter and the rest in lower case.</summary>
        public static string TitleCase(string value)
        {
            return value == null ? null : CultureInfo.CurrentCulture.TextInfo.ToTitleCase(value.ToLower());
        }

        /// <summary>Title case for surnames: McDonald, MacLeod, O'Brien, Smith-Jones.</summary>
        public static string McNameCase(string value)
        {
            if (value == null)
                return null;
            return Regex.Replace(TitleCase(value), @"\b(Mc|Mac(?=[a-z]{3,})|[A-Z]')([a-z])", m => m.Groups[1].Value + char.ToUpper(m.Groups[2].Value[0]));
        }

        /// <summary>"PatientDetailsHL7Query" becomes "Patient Details HL7 Query".</summary>
        public static string CamelCaseToText(string value)
        {
            return value == null ? null : Regex.Replace(value, @"(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }

        public static bool IsUpperCase(string value)
        {
            return value != null && value.Any(char.IsLetter) && value == value.ToUpper();
        }

        public static bool IsLowerCase(string value)
        {
            return value != null && value.Any(char.IsLetter) && value == value.ToLower();
        }

        public static bool IsTitleCase(string value)
        {
            return value != null && value.Any(char.IsLetter) && value == TitleCase(value);
        }

        /// <summary>The [Description] of an enum value, else its name.</summary>
        public static string GetEnumDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        /// <summary>UTF-8 (without a byte order mark) when AlwaysUtf8, else the shared Encoding setting or the platform default.</summary>
        public static Encoding GetEncoding(bool AlwaysUtf8)
        {
            if (!AlwaysUtf8)
            {
                string name = SharedSettings.Encoding;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    try
                    {
                        return int.TryParse(name, out int codePage) ? Encoding.GetEncoding(codePage) : Encoding.GetEncoding(name.Trim());
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Instance.Warn("The Encoding setting '" + name + "' is not an encoding: " + ex.Message);
                    }
                }
                return Encoding.Default;
            }
            return new UTF8Encoding(false);
        }

        private static JsonSerializerSettings JsonSettings(TypeNameHandling typeNameHandling)
        {
            return new JsonSerializerSettings { TypeNameHandling = typeNameHandling, Formatting = Formatting.Indented };
        }

        /// <summary>Writes an object as JSON to a file, with type names where a member holds a derived type.</summary>
        public static void SerializeNewtonSoftJSON(string path, object value)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(value, JsonSettings(TypeNameHandling.Auto)));
        }

        public static T DeserializeNewtonSoftJSON<T>(string path)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), JsonSettings(TypeNameHandling.Auto));
        }

        public static string SerializeNewtonSoftJSONToString(object value, TypeNameHandling typeNameHandling = TypeNameHandling.Auto)
        {
            return JsonConvert.SerializeObject(value, JsonSettings(typeNameHandling));
        }

        /// <summary>The name with every character that is not allowed in a file name (on any platform) replaced.</summary>
        public static string ReplaceInvalidFileNameChars(string fileName, string replacement)
        {
            var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToHashSet();
            return string.Concat((fileName ?? "").Select(c => invalid.Contains(c) || c < 32 ? replacement : c.ToString()));
        }

        /// <summary>Formats a value: an HL7 date with a date format, a number with a numeric format, else as text.</summary>
        public static string FormatString(string value, string format)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(format))
                return value;
            if (format.IndexOfAny("yMdHhmsf".ToCharArray()) >= 0)
            {
                var date = ParseISO8601String(value);
                if (date != DateTime.MinValue)
                    return date.ToString(format);
            }
            if (decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number))
                return number.ToString(format);
            return string.Format("{0:" + format + "}", value);
        }

        public static string ExecuteProcessAndGetTextString(string fileName, string arguments)
        {
            return ExecuteProcessAndGetTextString(fileName, arguments, false, out _);
        }

        public static string ExecuteProcessAndGetTextString(string fileName, string arguments, out int exitCode)
        {
            return ExecuteProcessAndGetTextString(fileName, arguments, false, out exitCode);
        }

        /// <summary>
        /// Runs a program to its end and returns what it wrote (output, then errors). Elevated runs it through the
        /// Windows "runas" verb, whose output can't be read, so only the exit code comes back then.
        /// </summary>
        public static string ExecuteProcessAndGetTextString(string fileName, string arguments, bool elevated, out int exitCode)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { CreateNoWindow = true };
            bool runAs = elevated && OperatingSystem.IsWindows();
            if (runAs)
            {
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
            }
            else
            {
                startInfo.UseShellExecute = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
            }
            using var process = Process.Start(startInfo);
            string text = "";
            if (!runAs)
            {
                var errors = process.StandardError.ReadToEndAsync();
                text = process.StandardOutput.ReadToEnd() + errors.GetAwaiter().GetResult();
            }
            process.WaitForExit();
            exitCode = process.ExitCode;
            return text;
        }

        /// <summary>
        /// Decrypted text of the pre-4.0 encrypted files. Their algorithm and key are not part of this source, so this
        /// always throws; callers treat the file as not decryptable.
        /// </summary>
        public static string DecryptString(string encryptedText)
        {
            throw new NotSupportedException("Pre-4.0 encrypted files can't be decrypted by this version.");
        }
    }
}
