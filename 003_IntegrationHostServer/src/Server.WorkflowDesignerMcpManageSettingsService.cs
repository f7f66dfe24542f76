/*
 * Reads or updates one of three server settings sections for a signed-in request: the server name,
 * the colour tint, or the global log settings. The context-based Execute checks access first, then
 * hands a DashboardSettings wrapper to the section logic. That logic checks the section and
 * operation, collects the supplied fields and routes them. Log fields go through the LogOptions
 * table, which pairs each JSON field name with a reader and a typed writer. The same table shapes
 * every log response, so the accepted names and the reported names always match.
 */
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IntegrationHost.Server;

internal static class WorkflowDesignerMcpManageSettingsService
{
    /// <summary>
    /// The string-enum converter lets tints and exemption styles be given by name in JSON. By
    /// default it also still accepts their numbers.
    /// </summary>
    private static readonly JsonSerializerOptions ValueOptions = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// The section logic depends only on this interface. The write methods return the value as
    /// actually stored, and that stored value is what gets reported back.
    /// </summary>
    internal interface ISettings
    {
        string ReadName();
        string WriteName(string name);
        ServerTint ReadTint();
        ServerTint WriteTint(ServerTint tint);
        LogSetting ReadLogs();
        LogSetting UpdateLogs(Action<LogSetting> update);
    }
    /// <summary>
    /// Hides each property's type. Read boxes the current value. Write takes the raw JSON and the
    /// field name, so a bad value can be reported by name.
    /// </summary>
    private sealed record LogOption(Func<LogSetting, object> Read, Action<LogSetting, JsonElement, string> Write);
    /// <summary>
    /// Keys are matched case-sensitively. Only these names pass the update check. Both variable
    /// lists are normalised on write.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LogOption> LogOptions =
        new Dictionary<string, LogOption>
        {
            ["isEnabled"] = Option(s => s.IsEnabled, (s, v) => s.IsEnabled = v),
            ["logLocation"] = Option(s => s.LogLocation, (s, v) => s.LogLocation = v),
            ["maxRecords"] = Option(s => s.MaxRecords, (s, v) => s.MaxRecords = v),
            ["maxMessageSize"] = Option(s => s.MaxMessageSize, (s, v) => s.MaxMessageSize = v),
            ["memoryErrorRetentionCount"] = Option(s => s.MemoryErrorRetentionCount, (s, v) => s.MemoryErrorRetentionCount = v),
            ["purgeDays"] = Option(s => s.PurgeDays, (s, v) => s.PurgeDays = v),
            ["writeBatched"] = Option(s => s.WriteBatched, (s, v) => s.WriteBatched = v),
            ["batchTimerMilliseconds"] = Option(s => s.BatchTimerMilliseconds, (s, v) => s.BatchTimerMilliseconds = v),
            ["recordSource"] = Option(s => s.RecordSource, (s, v) => s.RecordSource = v),
            ["recordResponse"] = Option(s => s.RecordResponse, (s, v) => s.RecordResponse = v),
            ["recordActivities"] = Option(s => s.RecordActivities, (s, v) => s.RecordActivities = v),
            ["activityExemptionStyle"] = Option(s => s.ActivityExemptionStyle, (s, v) => s.ActivityExemptionStyle = v),
            ["includedActivities"] = Option(s => s.IncludedActivities, (s, v) => s.IncludedActivities = v),
            ["excludedActivities"] = Option(s => s.ExcludedActivities, (s, v) => s.ExcludedActivities = v),
            ["recordVariables"] = Option(s => s.RecordVariables, (s, v) => s.RecordVariables = v),
            ["variableExemptionStyle"] = Option(s => s.VariableExemptionStyle, (s, v) => s.VariableExemptionStyle = v),
            ["includedVariables"] = Option(s => s.IncludedVariables, (s, v) => s.IncludedVariables = NormalizeVariables(v)),
            ["excludedVariables"] = Option(s => s.ExcludedVariables, (s, v) => s.ExcludedVariables = NormalizeVariables(v)),
            ["recordVariablesPerActivity"] = Option(s => s.RecordVariablesPerActivity, (s, v) => s.RecordVariablesPerActivity = v),
        };
    /// <summary>
    /// T is inferred from the property. The JSON is converted to T by ReadValue before the setter
    /// runs, so a wrongly typed value throws ArgumentException and that property is left
    /// unassigned.
    /// </summary>
    private static LogOption Option<T>(Func<LogSetting, T> read, Action<LogSetting, T> write) =>
        new(log => read(log), (log, value, field) => write(log, ReadValue<T>(value, field)));
    private sealed class DashboardSettings : ISettings
    {
        private readonly ControllerContext context;
        public DashboardSettings(ControllerContext context)
        {
            this.context = context;
        }
        public string ReadName() => WorkflowHost.Instance.InstanceName;
        public string WriteName(string name) => HostController().InstanceName(name);
        /// <summary>
        /// An unset tint is reported as Purple.
        /// </summary>
        public ServerTint ReadTint() => HostController().GetGeneralSettings().ServerTint ?? ServerTint.Purple;
        /// <summary>
        /// SetGeneralSettings reads its input from the request body. The body is therefore swapped
        /// for a JSON GeneralSettings that carries only the tint, with ContentLength set to match.
        /// The finally block restores both, so the rest of the request still sees the original
        /// body. The async call is waited on synchronously.
        /// </summary>
        public ServerTint WriteTint(ServerTint tint)
        {
            var request = context.HttpContext.Request;
            var originalBody = request.Body;
            var originalLength = request.ContentLength;
            var utf8Encoding = Encoding.UTF8;
            var subject = new GeneralSettings { ServerTint = tint };
            using (var replacement = new MemoryStream(utf8Encoding.GetBytes(JsonConvert.SerializeObject(subject))))
            {
                try
                {
                    request.Body = replacement;
                    request.ContentLength = replacement.Length;
                    var updated = HostController().SetGeneralSettings().GetAwaiter().GetResult();
                    return updated.ServerTint ?? ServerTint.Purple;
                }
                finally
                {
                    request.Body = originalBody;
                    request.ContentLength = originalLength;
                }
            }
        }
        public LogSetting ReadLogs() => LogController().Get(Guid.Empty);
        public LogSetting UpdateLogs(Action<LogSetting> update) => LogController().UpdateGlobalLogging(update);
        /// <summary>
        /// Each call builds a fresh controller that shares this request's context.
        /// </summary>
        private WorkflowHostController HostController() => new() { ControllerContext = context };
        private LogSettingController LogController() => new() { ControllerContext = context };
    }
    /// <summary>
    /// Access is checked before any setting is read or written.
    /// </summary>
    internal static object Execute(ControllerContext context, string operation, string section, JsonElement? values)
    {
        RequireAccess(context);
        return Execute(new DashboardSettings(context), operation, section, values);
    }
    /// <summary>
    /// Two gates apply, and each one throws on failure. The Use MCP permission is checked first, so
    /// its specific message wins. The management-administrator check then runs on the same cookie,
    /// token and method.
    /// </summary>
    private static void RequireAccess(ControllerContext context)
    {
        var request = context.HttpContext.Request;
        var cookie = request.Headers.Cookie.ToString();
        var token = request.Headers["X-IntegrationHost-CSRF"].ToString();
        var authenticated = context.HttpContext.User.Identity?.IsAuthenticated == true;
        var identity = AdminSecurityService.ValidateAuthenticatedRequestNoTouch(
            cookie,
            authenticated,
            token,
            request.Method);
        if (!AdminSecurityService.CanUseMcp(identity))
        {
            throw new UnauthorizedAccessException("The signed-in user needs the Use MCP permission.");
        }
        AdminSecurityService.RequireManagementAdministratorRequestNoTouch(cookie, authenticated, token, request.Method);
    }
    /// <summary>
    /// The section is checked before the operation. A read must carry no values. Any operation
    /// other than settings.read falls through to the update check, so an unknown operation gets the
    /// "Supply a values object" message.
    /// </summary>
    internal static object Execute(ISettings settings, string operation, string section, JsonElement? values)
    {
        if (section != "server_name" && section != "appearance" && section != "log_settings")
        {
            throw new ArgumentException("Choose settings section server_name, appearance or log_settings.");
        }
        if (operation == "settings.read")
        {
            if (values != null) throw new ArgumentException("Omit values when reading settings.");
            return section switch
            {
                "server_name" => new { section, values = new { server_name = settings.ReadName() } },
                "appearance" => new { section, values = new { appearance = settings.ReadTint().ToString() } },
                _ => new { section, values = ProjectLogs(settings.ReadLogs()) }
            };
        }
        if (operation != "settings.update" || values == null || values.Value.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("Supply a values object for settings.update.");
        }
        // The limit is measured in characters of raw JSON: 64 × 1024 = 65536.
        if (values.Value.GetRawText().Length > 64 * 1024)
        {
            throw new ArgumentException("Settings values exceed the input limit.");
        }
        // EnumerateObject yields repeated property names, so duplicates are caught explicitly
        // here. Because matching is ordinal, "Name" and "name" count as two different fields.
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in values.Value.EnumerateObject())
        {
            if (!fields.TryAdd(property.Name, property.Value)) throw new ArgumentException("A settings field can only be supplied once.");
        }
        if (fields.Count == 0) throw new ArgumentException("Supply at least one settings field.");
        if (section == "server_name")
        {
            // Slashes are removed before trimming. For example, " a/b\\c " becomes "abc", and "
            // /x" becomes "x".
            var value = ReadValue<string>(OnlyField(fields, "name"), "name")
                .Replace("/", string.Empty)
                .Replace("\\", string.Empty)
                .Trim();
            // Rejects a name that is empty after trimming, or one that still contains control
            // characters.
            if (value.Length == 0 || value.Any(char.IsControl)) throw new ArgumentException("Enter a readable server name.");
            return new { section, values = new { server_name = settings.WriteName(value) } };
        }
        if (section == "appearance")
        {
            var value = ReadValue<ServerTint>(OnlyField(fields, "serverTint"), "serverTint");
            return new { section, values = new { appearance = settings.WriteTint(value).ToString() } };
        }
        // Every key is checked before any write, so a single unknown key leaves all settings
        // untouched.
        if (fields.Keys.Any(key => !LogOptions.ContainsKey(key)))
        {
            throw new ArgumentException("Only settings from the Log settings page are available.");
        }
        // Fields are written in the order they were supplied. Validation uses Guid.Empty, the same
        // id that ReadLogs uses, and runs inside the callback after all writes.
        var updated = settings.UpdateLogs(log =>
        {
            foreach (var field in fields) LogOptions[field.Key].Write(log, field.Value, field.Key);
            LogSettingValues.Validate(log, Guid.Empty);
        });
        // Only the supplied fields are echoed, read back from the updated settings, so normalised
        // values such as trimmed variable names are what the caller sees.
        return new { section, values = ProjectLogs(updated, fields.Keys) };
    }
    /// <summary>
    /// The value is returned only when the request holds exactly one field and it has this name.
    /// Any extra or differently named field throws.
    /// </summary>
    private static JsonElement OnlyField(Dictionary<string, JsonElement> fields, string name)
    {
        if (fields.Count == 1 && fields.TryGetValue(name, out var value)) return value;
        throw new ArgumentException($"This settings section accepts only {name}.");
    }
    /// <summary>
    /// Null settings are projected as defaults. Enum values become their names. When no field list
    /// is given, every LogOptions key is included.
    /// </summary>
    private static object ProjectLogs(LogSetting settings, IEnumerable<string>? fields = null)
    {
        settings ??= new LogSetting();
        return (fields ?? LogOptions.Keys).ToDictionary(field => field, field =>
        {
            var value = LogOptions[field].Read(settings);
            return value is Enum ? value.ToString()! : value;
        });
    }
    /// <summary>
    /// JSON null is rejected for every type, including strings and lists. Only JsonException is
    /// turned into the per-field ArgumentException.
    /// </summary>
    private static T ReadValue<T>(JsonElement raw, string field)
    {
        try
        {
            if (raw.ValueKind != JsonValueKind.Null) return System.Text.Json.JsonSerializer.Deserialize<T>(raw, ValueOptions)!;
        }
        catch (System.Text.Json.JsonException) { }
        throw new ArgumentException($"Invalid value for {field}.");
    }
    /// <summary>
    /// ReadValue has already rejected a null list. A single null entry rejects the whole list.
    /// Entries are trimmed, upper-cased invariantly, and blank ones are dropped, while duplicates
    /// are kept. For example, [" ab ", "", "Cd"] becomes ["AB", "CD"].
    /// </summary>
    private static List<string> NormalizeVariables(List<string> names)
    {
        if (names.Any(name => name == null)) throw new ArgumentException("Variable filter names cannot be null.");
        return names.Select(name => name.Trim().ToUpperInvariant()).Where(name => name.Length > 0).ToList();
    }
}
