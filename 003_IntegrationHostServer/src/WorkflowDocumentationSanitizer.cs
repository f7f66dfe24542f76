/*
 * Builds a documentation copy of a workflow JSON object that keeps only allow-listed properties
 * and turns everything else into labels or placeholders. Sanitize first walks the top-level rows
 * to choose each step's output name and records GUID-to-name pairs in a Labels instance. It then
 * passes every row through SanitizeObject, which handles each property by name: flags and integers
 * are copied by type, GUIDs are checked, addresses go through Host or HttpOrigin, and free text
 * goes through Text. Text keeps only ${...} references, rewritten by Binding and MessageReference.
 * Labels is the only shared state and numbers variables in first-seen order. Unmatched properties
 * are omitted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server;

/// <summary>
/// Reduces a stored IntegrationSoup workflow to a label-only, allow-list copy for documentation.
/// Values that may contain organisation-specific identifiers, credentials, addresses,
/// payloads, or real node names are removed or replaced with positional labels and placeholders.
/// </summary>
internal static class WorkflowDocumentationSanitizer
{
    /// <summary>
    /// Marker written in place of a dropped non-empty value, and for each run of literal text
    /// around references.
    /// </summary>
    internal const string Protected = "[protected]";
    /// <summary>
    /// Written by Host and HttpOrigin when an address fails the host-name, IP or http(s) checks.
    /// </summary>
    internal const string ProtectedAddress = "[protected address]";
    /// <summary>
    /// Written for any address containing a ${ reference, in place of the whole address.
    /// </summary>
    internal const string DynamicAddress = "${Dynamic address}";
    /// <summary>
    /// Written by Binding for a reference that is not a message reference, a GUID or HL7 binding,
    /// or a plausible variable name.
    /// </summary>
    internal const string DynamicValue = "${Dynamic value}";
    /// <summary>
    /// Hyphenated 8-4-4-4-12 hex GUID form, embedded unanchored into the binding patterns below.
    /// </summary>
    private const string GuidText = "[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}";
    /// <summary>
    /// HL7 path: a three-character segment starting with a letter, an optional repetition index,
    /// then an optional field, field repetition, component and subcomponent, e.g. PID[1]-3[2].1.1.
    /// </summary>
    private const string Hl7Text = @"[A-Z][A-Z0-9]{2}(?:\[\d+\])?(?:-\d+(?:\[\d+\])?(?:\.\d+(?:\.\d+)?)?)?";
    private const int MaxSettingNameLength = 200;

    /// <summary>Builds a value-free copy of a workflow file's documented configuration.</summary>
    internal static JObject Sanitize(JObject? workflowFile)
    {
        // Name is always fixed, so even a null input yields a minimal object.
        JObject output = new() { ["Name"] = "Workflow" };
        if (workflowFile is null)
        {
            return output;
        }

        // Modified is copied only if it is already a date token or a string that parses as a date
        // under invariant culture; any other value is omitted.
        if (workflowFile["Modified"] is { } saved
            && (saved.Type == JTokenType.Date || saved.Type == JTokenType.String
                && DateTimeOffset.TryParse(saved.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _)))
        {
            output["Modified"] = saved.DeepClone();
        }

        // Non-object entries are skipped, so positions count objects only; a missing or non-array
        // pattern gives zero rows.
        JObject[] rows = (workflowFile["WorkflowPattern"] as JArray)?.OfType<JObject>().ToArray() ?? Array.Empty<JObject>();
        Labels labels = new();

        // The first row's Activities list gives the numbering order; duplicates are removed
        // case-insensitively, so a list index maps to one activity number.
        JArray? patternDetails = rows.FirstOrDefault()?["Activities"] as JArray;
        List<string> detailSetIds = patternDetails?
            .Where(item => item.Type == JTokenType.String && Guid.TryParse(item.ToString(), out _))
            .Select(item => item.ToString())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];
        string[] rowNames = new string[rows.Length];
        // Rows missing from that list are numbered after the listed ones: with two listed GUIDs
        // the first unlisted row becomes Activity 3, the next Activity 4.
        int nextDetailName = detailSetIds.Count;
        for (int position = 0; position < rows.Length; position++)
        {
            JValue? rawId = rows[position]["Id"] as JValue;
            // A row without a GUID Id gets an empty id, which never matches the list and is never
            // recorded in SettingNames.
            string id = rawId?.Type == JTokenType.String && Guid.TryParse(rawId.ToString(), out _)
                ? rawId.ToString()
                : string.Empty;
            int detailIndex = detailSetIds.FindIndex(item => string.Equals(item, id, StringComparison.OrdinalIgnoreCase));
            // Example: Activities [A, B] with rows receiver, B, C gives the fallbacks Receiver,
            // Activity 2 and Activity 3.
            string fallbackName = position == 0
                ? "Receiver"
                : "Activity " + (detailIndex < 0 ? ++nextDetailName : detailIndex + 1).ToString(CultureInfo.InvariantCulture);
            // The receiver and listed activities keep their cleaned authored name when one exists;
            // unlisted rows always get the positional label.
            rowNames[position] = position > 0 && detailIndex < 0
                ? fallbackName
                : AuthoredSettingName(rows[position]) ?? fallbackName;
            if (id.Length > 0)
            {
                // TryAdd keeps the first name for a repeated GUID; the map is complete before the
                // second loop, so ReturnResponseFromActivityName can resolve any step, including
                // later ones.
                labels.SettingNames.TryAdd(id, rowNames[position]);
            }
        }

        JArray sanitizedRows = [];
        for (int position = 0; position < rows.Length; position++)
        {
            // The row's own type is passed as parent type so nested children without $type inherit
            // it for the Server rule.
            JObject row = SanitizeObject(rows[position], TypeName(rows[position]), labels, true);
            // Name matches no rule, so SanitizeObject drops it and the precomputed label is set
            // here.
            row["Name"] = rowNames[position];
            if (position == 0)
            {
                row["WorkflowPatternName"] = "Workflow";
            }

            sanitizedRows.Add(row);
        }

        output["WorkflowPattern"] = sanitizedRows;
        return output;
    }

    /// <summary>
    /// Cleans a row's authored name for use as its label, or returns null for a missing, non-string
    /// or blank name so the caller uses the positional label.
    /// </summary>
    private static string? AuthoredSettingName(JObject setting)
    {
        if (setting["Name"] is not JValue { Type: JTokenType.String } name)
        {
            return null;
        }

        // Control characters become spaces and whitespace runs collapse, so only a single-line label remains.
        string label = string.Join(" ", new string(name.ToString().Select(character => char.IsControl(character) ? ' ' : character).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (label.Length == 0)
        {
            return null;
        }

        // Example: a 250-character name keeps its first 200 characters, loses any trailing space,
        // and gains an ellipsis, giving at most 201 characters.
        return label.Length <= MaxSettingNameLength
            ? label
            : label.Substring(0, MaxSettingNameLength).TrimEnd() + "…";
    }

    /// <summary>
    /// Each property name is tested against the rules in order; the first match decides its output
    /// and a name matching none is left out.
    /// </summary>
    private static JObject SanitizeObject(JObject source, string parentType, Labels labels, bool topLevel)
    {
        JObject output = [];
        string type = TypeName(source);
        // $type is kept only for listed class names, and then as its full original string.
        if (type.Length > 0 && KnownTypes.Contains(type) && source["$type"] is JValue { Type: JTokenType.String } typeName)
        {
            output["$type"] = typeName.ToString();
        }

        // Children without their own $type take the nearest ancestor's type.
        string effectiveType = type.Length > 0 ? type : parentType;
        foreach (JProperty property in source.Properties())
        {
            string name = property.Name;
            JToken value = property.Value;
            if (Booleans.Contains(name))
            {
                // A value of the wrong JSON type is dropped rather than converted, e.g. the string
                // "true" for a flag.
                if (value.Type == JTokenType.Boolean)
                {
                    output[name] = value.DeepClone();
                }

                continue;
            }
            if (Numbers.Contains(name))
            {
                // Only integer tokens pass; floats and numeric strings are dropped.
                if (value.Type == JTokenType.Integer)
                {
                    output[name] = value.DeepClone();
                }

                continue;
            }

            if (NamedEnumerations.TryGetValue(name, out HashSet<string>? choices))
            {
                // Any integer passes, but a string must match a listed choice after trimming,
                // case-insensitively; the untrimmed original is copied. NotString also accepts an
                // empty string.
                if (value.Type == JTokenType.Integer || value.Type == JTokenType.String && choices.Contains(value.ToString().Trim()))
                {
                    output[name] = value.DeepClone();
                }

                continue;
            }

            if (name == "Id")
            {
                if (value.Type == JTokenType.String && Guid.TryParse(value.ToString(), out _))
                {
                    output[name] = value.ToString();
                }
                continue;
            }

            if (Identifiers.Contains(name))
            {
                if (value.Type == JTokenType.String && Guid.TryParse(value.ToString(), out _))
                {
                    output[name] = value.ToString();
                }

                continue;
            }

            if (name == "ReturnResponseFromActivityName")
            {
                // The stored name is replaced by the label of the step whose GUID is in the
                // sibling ReturnResponseFromActivityId, looked up case-insensitively; an unknown
                // step omits the property.
                string? setId = source["ReturnResponseFromActivityId"]?.ToString();
                if (setId is not null && labels.SettingNames.TryGetValue(setId, out string? detailName))
                {
                    output[name] = detailName;
                }
                continue;
            }

            if (name == "Activities")
            {
                // Activity lists are kept only on top-level rows and only as GUID strings; nested
                // Activities are dropped.
                if (topLevel)
                {
                    output[name] = new JArray((value as JArray ?? []).Where(item => item.Type == JTokenType.String && Guid.TryParse(item.ToString(), out _))
                        .Select(item => item.ToString()));
                }

                continue;
            }

            if (name == "VariableName")
            {
                if (value.Type == JTokenType.String && value.ToString().Trim().Length > 0)
                {
                    // The label is shared with ${...} references in text, so one variable keeps
                    // one label across the workflow.
                    output[name] = labels.Variable(value.ToString());
                }

                continue;
            }

            if (name == "VariableNames")
            {
                // A non-array value yields an empty array, and non-string entries are left out.
                output[name] = new JArray((value as JArray ?? []).Where(item => item.Type == JTokenType.String)
                    .Select(item => labels.Variable(item.ToString())));
                continue;
            }

            if (Containers.Contains(name))
            {
                // A container may hold a GUID reference, an array, or a single object; arrays keep
                // only object entries, each sanitized with topLevel false.
                if (value.Type == JTokenType.String && Guid.TryParse(value.ToString(), out _))
                {
                    output[name] = value.ToString();
                }
                else if (value is JArray array)
                {
                    output[name] = new JArray(array.OfType<JObject>().Select(child => SanitizeObject(child, effectiveType, labels, false)));
                }
                else if (value is JObject child)
                {
                    output[name] = SanitizeObject(child, effectiveType, labels, false);
                }

                continue;
            }

            if (Placeholders.Contains(name))
            {
                // Null and empty strings are omitted entirely; any other value, including numbers
                // and objects, becomes the marker.
                if (value.Type is not JTokenType.Null && (value.Type is not JTokenType.String || value.ToString().Length > 0))
                {
                    output[name] = Protected;
                }

                continue;
            }

            if (name == "Server")
            {
                // For HTTP and web-service senders the value is reduced to a URL origin; for other
                // types it is checked as a bare host.
                output[name] = effectiveType is "HttpSenderSetting" or "WebServiceSenderSetting"
                    ? HttpOrigin(value)
                    : Host(value);
                continue;
            }

            if (name == "RemoteHost")
            {
                output[name] = Host(value);
                continue;
            }

            if (name == "ServiceName")
            {
                string service = value.Type == JTokenType.String ? value.ToString().Trim().Trim('/') : string.Empty;
                // Missing, empty, over-long or non-route values become the marker rather than
                // being omitted. Example: "/api/v1/" is trimmed to "api/v1" and kept.
                output[name] = service.Length > 0 && service.Length <= 128 && RoutePattern.IsMatch(service) ? service : Protected;
                continue;
            }

            if (name == "Delimiter")
            {
                string delimiter = value.Type == JTokenType.String ? value.ToString() : string.Empty;
                int length = delimiter.Length;
                // Kept only as one to three punctuation or tab characters: "|" or "," is kept,
                // while a CR LF pair is rejected because both are control characters.
                if (length > 0
                    && length <= 3
                    && !delimiter.Any(char.IsLetterOrDigit)
                    && delimiter.All(character => character is '\t' || !char.IsControl(character)))
                {
                    output[name] = delimiter;
                }

                continue;
            }

            if (name == "DirectoryFilter")
            {
                // Simple patterns such as *.hl7 or *.* are kept, as is an empty string; anything
                // else, including non-strings, becomes the marker.
                output[name] = value.Type == JTokenType.String && FilePattern.IsMatch(value.ToString().Trim())
                    ? value.ToString().Trim()
                    : Protected;
                continue;
            }

            if (name is "FromPath" or "Path")
            {
                // A path is treated as a message location only when the direction is inbound,
                // outbound, 0 or 1; otherwise, e.g. for variable, it is handled as free text.
                output[name] = IsMessageLocation(source, "FromDirection") ? Location(value, labels) : Text(value, labels);
                continue;
            }

            if (name == "ToPath")
            {
                output[name] = IsMessageLocation(source, "ToDirection") ? Location(value, labels) : Text(value, labels);
                continue;
            }

            if (name == "Value")
            {
                output[name] = Text(value, labels);
            }
        }

        return output;
    }

    private static string TypeName(JObject? setting)
    {
        // Takes the text before the first comma, then after the last dot: "A.B.HttpSenderSetting,
        // Asm" gives HttpSenderSetting, and no $type gives an empty string.
        return setting?["$type"]?.ToString().Split(',')[0].Split('.').LastOrDefault()?.Trim() ?? string.Empty;
    }

    private static bool IsMessageLocation(JObject row, string directionProperty)
    {
        if (row[directionProperty] is not JToken token || token.Type == JTokenType.Null)
        {
            return false;
        }

        string direction = token.ToString().Trim();
        return direction is "0" or "1"
            || direction.Equals("inbound", StringComparison.OrdinalIgnoreCase)
            || direction.Equals("outbound", StringComparison.OrdinalIgnoreCase);
    }

    private static JToken Location(JToken value, Labels labels)
    {
        // A non-string or blank value yields an empty string; a value containing ${ goes to Text
        // so its references are labelled.
        string text = value.Type == JTokenType.String ? value.ToString().Trim() : string.Empty;
        if (text.Length == 0)
        {
            return string.Empty;
        }
        if (text.Contains("${", StringComparison.Ordinal))
        {
            return Text(value, labels);
        }

        // Example: PID-3.1, /Order/Item[2]/@id and $.patient.name are kept; a free-form path
        // becomes the marker.
        return MessageLocationPattern.IsMatch(text) ? text : Protected;
    }

    private static JToken Text(JToken value, Labels labels)
    {
        if (value is null || value.Type == JTokenType.Null)
        {
            return string.Empty;
        }

        string text = value.Type == JTokenType.String ? value.ToString() : string.Empty;
        if (text.Length == 0)
        {
            // A non-null, non-string value such as a number becomes the marker; an empty string
            // stays empty.
            return value.Type == JTokenType.String ? string.Empty : Protected;
        }

        List<string> parts = [];
        // Each non-blank run of literal text becomes one marker, never two in a row;
        // whitespace-only runs vanish.
        void Literal(string segment)
        {
            if (segment.Trim().Length == 0)
            {
                return;
            }
            if (parts.Count == 0 || parts[^1] != Protected)
            {
                parts.Add(Protected);
            }
        }
        int position = 0;
        // References are matched left to right without nesting, so text after an unclosed ${ stays
        // literal.
        foreach (Match match in VariableReference.Matches(text))
        {
            Literal(text.Substring(position, match.Index - position));
            parts.Add(Binding(match.Groups[1].Value.Trim(), labels));
            position = match.Index + match.Length;
        }
        Literal(text.Substring(position));
        // Example: "Hello ${PatientName}!" becomes "[protected] ${Variable 1} [protected]"; "${A}
        // ${B}" becomes "${Variable 1} ${Variable 2}" when both names are new.
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Normalises a whole-message or Binding[...] reference, or returns null when the text is
    /// neither, so Binding tries its other rules.
    /// </summary>
    private static string? MessageReference(string reference)
    {
        Match messageBinding = WholeMessageReference.Match(reference);
        if (messageBinding.Success)
        {
            // Example: "3F2504E0-4F89-11D3-9A0C-0305E82C3301 Inbound:PID-3" becomes
            // "${3f2504e0-4f89-11d3-9a0c-0305e82c3301 inbound:[protected]}"; any tail after the
            // colon is always replaced.
            return "${" + Guid.Parse(messageBinding.Groups[1].Value).ToString("D")
                + " " + messageBinding.Groups[2].Value.ToLowerInvariant()
                + (messageBinding.Groups[3].Length > 0 ? ":" + Protected : string.Empty) + "}";
        }

        Match fieldBinding = FieldBindingReference.Match(reference);
        if (!fieldBinding.Success)
        {
            return null;
        }

        string first = fieldBinding.Groups[1].Value.Trim();
        string second = fieldBinding.Groups[2].Value.Trim();
        string reference2;
        // With a GUID first, the second bracket must be absent, empty or a role; an empty one adds
        // no role suffix.
        if (Guid.TryParse(first, out Guid bindingId))
        {
            if (second.Length > 0 && !BindingRoles.Contains(second))
            {
                return null;
            }

            reference2 = "Binding[" + bindingId.ToString("D") + "]"
                + (second.Length > 0 ? "[" + second.ToLowerInvariant() + "]" : string.Empty);
        }
        else
        {
            // A non-GUID first component may only be a role, and then no second component is allowed.
            if (fieldBinding.Groups[2].Success || first.Length > 0 && !BindingRoles.Contains(first))
            {
                return null;
            }

            reference2 = "Binding" + (first.Length > 0 ? "[" + first.ToLowerInvariant() + "]" : string.Empty);
        }

        string location = fieldBinding.Groups[3].Value.Trim();
        // Example: "Binding[Received]:PID-3.1" becomes "${Binding[received]:PID-3.1}"; an empty or
        // free-form location becomes the marker.
        return "${" + reference2 + ":" + (MessageLocationPattern.IsMatch(location) ? location : Protected) + "}";
    }

    /// <summary>
    /// Order matters: message references first, then GUID or HL7 bindings kept as written, and only
    /// then variable names, so PID-3, or any three-character uppercase name such as MSH, is kept
    /// rather than numbered.
    /// </summary>
    private static string Binding(string reference, Labels labels)
    {
        if (MessageReference(reference) is { } messageReference)
        {
            return messageReference;
        }
        if (MessageBindingPattern.IsMatch(reference))
        {
            return "${" + reference + "}";
        }

        return VariableNamePattern.IsMatch(reference) ? "${" + labels.Variable(reference) + "}" : DynamicValue;
    }

    private static JToken Host(JToken value)
    {
        string text = value.Type == JTokenType.String ? value.ToString().Trim() : string.Empty;
        if (text.Length == 0)
        {
            return string.Empty;
        }
        if (text.Contains("${", StringComparison.Ordinal))
        {
            return DynamicAddress;
        }

        // Kept only if at most 253 characters, free of the listed URL and template characters, and
        // an IP address or dotted host name; a value with a port such as host:104 fails.
        return text.Length <= 253
            && text.IndexOfAny(['{', '}', '$', '@', '/', '\\', '?', '#', ' ']) < 0
            && (IPAddress.TryParse(text, out _) || HostNamePattern.IsMatch(text)) ? text : ProtectedAddress;
    }

    private static JToken HttpOrigin(JToken value)
    {
        string text = value.Type == JTokenType.String ? value.ToString().Trim() : string.Empty;
        if (text.Length == 0)
        {
            return string.Empty;
        }
        if (text.Contains("${", StringComparison.Ordinal))
        {
            return DynamicAddress;
        }
        // Braces, relative URLs and non-http(s) schemes all give the protected address marker.
        if (text.IndexOfAny(['{', '}']) >= 0 || !Uri.TryCreate(text, UriKind.Absolute, out Uri? address)
            || address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
        {
            return ProtectedAddress;
        }

        // DNS hosts must also match the host-name pattern in punycode form; any other host type is
        // rejected.
        bool knownHost = address.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6
            || address.HostNameType == UriHostNameType.Dns && HostNamePattern.IsMatch(address.IdnHost);
        if (!knownHost)
        {
            return ProtectedAddress;
        }

        // IPv6 hosts are bracketed whether or not IdnHost already includes brackets.
        string authority = address.HostNameType == UriHostNameType.IPv6
            ? "[" + address.IdnHost.Trim('[', ']') + "]" : address.IdnHost.ToLowerInvariant();
        return address.Scheme + "://" + authority + (address.IsDefaultPort ? string.Empty : ":" + address.Port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// One instance per Sanitize call: SettingNames maps step GUIDs case-insensitively to output
    /// names, and variables maps names to numbered labels.
    /// </summary>
    private sealed class Labels
    {
        public readonly Dictionary<string, string> SettingNames = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> variables = new(StringComparer.Ordinal);

        public string Variable(string name)
        {
            // Names are trimmed but compared case-sensitively, so Mrn and MRN get separate labels;
            // new names are numbered Variable 1, Variable 2 in the order rows and properties are
            // visited.
            string key = (name ?? string.Empty).Trim();
            if (!variables.TryGetValue(key, out string? label))
            {
                label = "Variable " + (variables.Count + 1).ToString(CultureInfo.InvariantCulture);
                variables.Add(key, label);
            }

            return label;
        }
    }

    /// <summary>
    /// Class names whose $type is copied; properties of other types are still sanitized.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
    {
        "MLLPReceiverSetting", "HttpReceiverSetting", "WebServiceReceiverSetting", "TcpReceiverSetting", "DirectoryScanReceiverSetting",
        "DatabaseReceiverSetting", "TimerReceiverSetting", "DicomReceiverSetting", "AzureServiceBusReceiverSetting",
        "MLLPSenderSetting", "HttpSenderSetting", "WebServiceSenderSetting", "TcpSenderSetting", "DatabaseSenderSetting",
        "FileWriterSenderSetting", "CodeSenderSetting", "DicomSenderSetting", "AzureServiceBusSenderSetting",
        "CustomActivityContainerSetting", "FilterSetting", "TransformerSetting", "AppendLineTransformerAction",
        "BeginConditionalTransformerAction", "CodeTransformerAction", "CommentTransformerAction", "CreateMappingTransformerAction",
        "CreateVariableTransformerAction", "CustomTransformerAction", "EndConditionalTransformerAction", "ForEachTransformerAction",
        "NextTransformerAction", "NotificationTransformerAction", "StringMessageFilter", "DateMessageFilter",
        "ValidMessageFilter", "FilterGroup"
    };

    private static readonly HashSet<string> Booleans = new(StringComparer.Ordinal)
    {
        "Disabled", "DisableNotAvailable", "UseSsl", "UseIntegrationHostServiceAddress", "WaitForResponse", "Authentication",
        "ExtractParameters", "UseDefaultSSLCertificate", "UseAuthenticationCertificate", "RequireClientCertificate", "SearchForNewFiles",
        "DeleteFileOnComplete", "MoveIntoDirectoryOnComplete", "EndAfterProcessing", "Critical", "ReturnApplicationAccept",
        "ReturnApplicationError", "ReturnApplicationReject", "ReturnCustomResponse", "ReturnNoResponse",
        "ReturnResponseFromActivity", "ResponseNotAvailable", "TransformersNotAvailable",
        "AllowMessageStructureToChange", "HasHeader", "ExecutePostProcessQuery", "ReceiverOnly", "Not", "SampleValueIsDefaultValue"
    };

    /// <summary>
    /// Copied only when the value is a JSON integer.
    /// </summary>
    private static readonly HashSet<string> Numbers = new(StringComparer.Ordinal)
    {
        "Port", "RemotePort", "TimeoutSeconds", "TruncationLength", "PaddingLength", "Iterations", "Interval", "PollingInterval",
        "AuthenticationMode", "AuthenticationType", "ErrorAction", "Action", "Comparer", "FromType", "ToType", "TargetType",
        "Encoding", "Format", "TextFormat", "Truncation", "DataProvider", "ReponsePriority", "Version"
    };

    /// <summary>
    /// A value is kept if it is an integer or one of these strings.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> NamedEnumerations = new(StringComparer.Ordinal)
    {
        ["Method"] = new(StringComparer.OrdinalIgnoreCase) { "GET", "POST", "PUT", "DELETE", "PATCH", "HEAD", "OPTIONS" },
        ["FromDirection"] = new(StringComparer.OrdinalIgnoreCase) { "inbound", "outbound", "variable" },
        ["ToDirection"] = new(StringComparer.OrdinalIgnoreCase) { "inbound", "outbound", "variable" },
        ["NotString"] = new(StringComparer.OrdinalIgnoreCase) { "not", "" },
        ["Conjunction"] = new(StringComparer.OrdinalIgnoreCase) { "and", "or" },
        ["MessageType"] = new(StringComparer.OrdinalIgnoreCase) { "HL7", "XML", "JSON", "CSV", "Text", "FHIR", "DICOM", "Binary", "SQL" },
        ["ContentType"] = new(StringComparer.OrdinalIgnoreCase) { "application/json", "application/xml", "text/xml", "text/plain", "text/csv", "application/hl7-v2", "application/fhir+json", "application/fhir+xml", "application/soap+xml", "application/x-www-form-urlencoded", "application/octet-stream" }
    };

    /// <summary>
    /// Cross-references kept only as GUID strings.
    /// </summary>
    private static readonly HashSet<string> Identifiers = new(StringComparer.Ordinal)
    {
        "SetId", "ReturnResponseFromActivityId", "FromSetting", "ToSetting"
    };

    /// <summary>
    /// Properties recursed into rather than copied.
    /// </summary>
    private static readonly HashSet<string> Containers = new(StringComparer.Ordinal)
    {
        "Transformers", "Filters", "VariableTransformers", "Criteria", "Parameters", "Sets", "MessageTypeOptions"
    };

    /// <summary>
    /// Values here are never copied; any non-empty value becomes the marker.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.Ordinal)
    {
        "MessageTemplate", "ReceivedMessageTemplate", "ResponseMessageTemplate", "SqlQuery", "PostExecutionSqlQuery", "Code",
        "Comment", "Description", "DocumentationNote", "SampleVariableValue", "Replace", "ReplaceWith", "Remove", "ErrorMessage",
        "RejectMessage", "Header", "ConnectionString", "FilePathToWrite", "DirectoryPath", "DirectoryToMoveInto",
        "DirectoryToMoveIntoOnError", "EntityName", "SubscriptionName", "OurAET", "RemoteAET", "AcceptedCallingAETs", "Lookup"
    };

    /// <summary>
    /// Dot-separated labels of 1 to 63 letters, digits or hyphens, not starting or ending with a
    /// hyphen; a trailing dot or an underscore fails.
    /// </summary>
    private static readonly Regex HostNamePattern = new(@"^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Slash-separated segments of URL unreserved characters; an empty segment such as a//b fails.
    /// </summary>
    private static readonly Regex RoutePattern = new(@"^[A-Za-z0-9._~-]+(?:/[A-Za-z0-9._~-]+)*$", RegexOptions.CultureInvariant);
    private static readonly Regex FilePattern = new(@"^\*?\.?[A-Za-z0-9*?]{0,16}$", RegexOptions.CultureInvariant);
    private static readonly Regex MessageLocationPattern = new(@"^(?:[A-Z][A-Z0-9]{2}(?:\[\d+\])?(?:-\d+(?:\[\d+\])?(?:\.\d+(?:\.\d+)?)?)?|\[\d+\]|/?[A-Za-z_][\w.-]*(?:\[\d+\])?(?:/@?[A-Za-z_][\w.:-]*(?:\[\d+\])?)+|\$(?:\.[A-Za-z_][\w-]*(?:\[\d+\])?)+)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A GUID optionally followed by colon, slash, dot, bar or space separators and an HL7 path, or
    /// an HL7 path alone.
    /// </summary>
    private static readonly Regex MessageBindingPattern = new(@"^(?:" + GuidText + @"(?:[:/.| ]+(?:" + Hl7Text + @"))?|" + Hl7Text + @")$", RegexOptions.CultureInvariant);
    private static readonly Regex VariableReference = new(@"\$\{([^{}]*)\}", RegexOptions.CultureInvariant);
    /// <summary>
    /// At most 128 characters, starting with a letter or underscore, then letters, digits,
    /// underscores, spaces, dots or hyphens.
    /// </summary>
    private static readonly Regex VariableNamePattern = new(@"^[A-Za-z_][A-Za-z0-9_ .\-]{0,127}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 3 captures the optional tail together with its leading colon.
    /// </summary>
    private static readonly Regex WholeMessageReference = new(@"^(" + GuidText + @")\s+(inbound|outbound)(:.*)?$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// Binding with up to two optional bracketed parts, then a colon and the location.
    /// </summary>
    private static readonly Regex FieldBindingReference = new(@"^Binding(?:\[([^\]]*)\])?(?:\[([^\]]*)\])?:(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    private static readonly HashSet<string> BindingRoles = new(StringComparer.OrdinalIgnoreCase) { "received", "sent", "response" };
}
