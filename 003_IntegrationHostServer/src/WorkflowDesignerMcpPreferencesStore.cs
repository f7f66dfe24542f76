/*
 * Persists the designer preferences as one JSON document, and every entry point takes a single
 * lock so that each read, compare and write runs as a unit. Both reads and updates pass through
 * Normalize, which checks the enums, the repair limit and each rule, then returns a fresh copy.
 * Writes go to a uniquely named temporary file that is flushed and then moved over the target. On
 * Linux, both reads and writes run inside a private-directory boundary opened on the store's
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using IntegrationHost.Types;
using static IntegrationHost.Server.WorkflowDesignerMcpStoragePlatform;

namespace IntegrationHost.Server;
/// <summary>Stores validated MCP designer preferences in a JSON file beside the credential store.</summary>
public sealed class WorkflowDesignerMcpPreferencesStore
{
    /// <summary>
    /// The size cap counts bytes in the file, while the rule length counts characters after
    /// trimming.
    /// </summary>
    private const int MaximumDocumentBytes = 32 * 1024, MaximumRuleLength = 240, MaximumRules = 20;
    private readonly object gate = new();
    private readonly string path;
    private readonly bool useLinuxBoundary;
    public WorkflowDesignerMcpPreferencesStore() : this(Path.Combine(Path.GetDirectoryName(GetCredentialStorePath())!, "WorkflowDesignerMcpPreferences.v1.json"), IsLinux) { }
    internal WorkflowDesignerMcpPreferencesStore(string path, bool useLinuxBoundary = false)
    {
        // The path is resolved once here, so later directory lookups don't depend on the working
        // directory.
        this.path = Path.GetFullPath(path);
        this.useLinuxBoundary = useLinuxBoundary;
    }
    internal WorkflowDesignerMcpPreferences Read() { lock (gate) return ReadUnderLock(); }
    internal bool TryUpdate(WorkflowDesignerMcpPreferences expected, WorkflowDesignerMcpPreferences proposed,
        out WorkflowDesignerMcpPreferences current)
    {
        // Normalizing before taking the lock makes invalid input throw ArgumentException before
        // the file is read, and it stores copies rather than the caller's objects.
        expected = Normalize(expected); proposed = Normalize(proposed);
        lock (gate)
        {
            current = ReadUnderLock();
            // A mismatch returns false with current set to the stored values, so the caller can
            // compare them and retry.
            if (!Same(current, expected)) return false;
            // The write is skipped when nothing would change, but the call still returns true.
            if (!Same(current, proposed)) WriteUnderLock(proposed);
            current = proposed; return true;
        }
    }
    internal WorkflowDesignerMcpPreferences AddRule(string rule, out bool added)
    {
        rule = NormalizeRule(rule);
        lock (gate)
        {
            var current = ReadUnderLock();
            // The duplicate check is ordinal, so "Use maps" and "use maps" are different rules. A
            // duplicate returns the stored preferences with added set to false and writes nothing.
            added = !current.Rules.Contains(rule, StringComparer.Ordinal);
            if (added)
            {
                // The limit is checked only for new rules, so re-adding an existing rule to a full
                // list still succeeds.
                if (current.Rules.Length >= MaximumRules)
                    throw new InvalidOperationException("The preferences rule list is full. Remove a rule in Settings > MCP.");
                current.Rules = current.Rules.Append(rule).ToArray(); WriteUnderLock(current);
            }
            return current;
        }
    }
    internal static string NormalizeRule(string rule)
    {
        rule = rule?.Trim();
        // Tab, newline and carriage return are allowed, and any other control character is
        // rejected. A null rule stays null after the trim and fails the empty check.
        if (string.IsNullOrEmpty(rule) || rule.Length > MaximumRuleLength || rule.Any(static c =>
            char.IsControl(c) && c is not ('\t' or '\n' or '\r')))
            throw new ArgumentException($"A preference rule must be plain text between 1 and {MaximumRuleLength} characters.");
        return rule;
    }
    private WorkflowDesignerMcpPreferences ReadUnderLock()
    {
        if (!File.Exists(path)) return new();
        using var boundary = OpenLinuxBoundary();
        try
        {
            using var stream = File.OpenRead(path);
            // The length is checked before parsing, so an oversized file is never deserialized.
            if (stream.Length > MaximumDocumentBytes) throw new InvalidDataException("The MCP preferences file exceeds its size limit.");
            // A JSON null or invalid content makes Normalize throw ArgumentException, which is
            // wrapped with JSON errors into InvalidDataException.
            return Normalize(JsonSerializer.Deserialize<WorkflowDesignerMcpPreferences>(stream));
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException)
        { throw new InvalidDataException("The MCP preferences file is invalid.", ex); }
    }
    private void WriteUnderLock(WorkflowDesignerMcpPreferences value)
    {
        var directory = Path.GetDirectoryName(path);
        using (OpenLinuxBoundary())
        {
            Directory.CreateDirectory(directory);
            // The random suffix together with CreateNew makes a name clash throw rather than reuse
            // an existing file.
            var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // RestrictCreatedRecord runs on the new stream before any JSON is written to
                    // it.
                    if (useLinuxBoundary) RestrictCreatedRecord(stream);
                    JsonSerializer.Serialize(stream, value);
                    stream.Flush(true);
                }
                // After a successful move the finally block finds no temporary file, and after a
                // failure it deletes the leftover.
                File.Move(temporary, path, true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    /// <summary>
    /// This returns null off Linux, which the using statements accept.
    /// </summary>
    private WorkflowDesignerMcpLinuxSecureDirectoryPlatform OpenLinuxBoundary() =>
        useLinuxBoundary ? OpenLinuxPrivateDirectory(Path.GetDirectoryName(path), createMissing: true) : null;
    private static WorkflowDesignerMcpPreferences Normalize(WorkflowDesignerMcpPreferences preferences)
    {
        if (preferences?.Rules == null || preferences.Rules.Length > MaximumRules ||
            !Enum.IsDefined(preferences.BindingStyle) || !Enum.IsDefined(preferences.LogicStyle))
            throw new ArgumentException("Select valid MCP preferences and keep the rules within the list limit.");
        // The range is inclusive: 2 and 32 pass, while 1 and 33 throw.
        const int minimum = 2, maximum = 32;
        if (preferences.TraceRepairAttemptLimit is < minimum or > maximum) throw new ArgumentException($"Select a Trace repair limit from {minimum} to {maximum}.");
        return new()
        {
            BindingStyle = preferences.BindingStyle, LogicStyle = preferences.LogicStyle,
            AllowClosedWorkflowEdits = preferences.AllowClosedWorkflowEdits,
            NeverSendLogDataToAi = preferences.NeverSendLogDataToAi,
            TraceRepairAttemptLimit = preferences.TraceRepairAttemptLimit,
            Rules = preferences.Rules.Select(NormalizeRule).ToArray()
        };
    }
    /// <summary>
    /// Rules are compared in order, so the same rules in a different order count as a change.
    /// </summary>
    private static bool Same(WorkflowDesignerMcpPreferences a, WorkflowDesignerMcpPreferences b) =>
        a.BindingStyle == b.BindingStyle && a.LogicStyle == b.LogicStyle &&
        a.AllowClosedWorkflowEdits == b.AllowClosedWorkflowEdits &&
        a.NeverSendLogDataToAi == b.NeverSendLogDataToAi &&
        a.TraceRepairAttemptLimit == b.TraceRepairAttemptLimit &&
        a.Rules.SequenceEqual(b.Rules, StringComparer.Ordinal);
}
