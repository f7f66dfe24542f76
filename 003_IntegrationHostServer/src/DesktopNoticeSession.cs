/*
 * Rewrites a JSON response so that each notice channel holds either null or a rebuilt camelCase
 * notice, and remembers per channel which channel/id/revision key was last offered. Acknowledge
 * accepts only that exact offered key, so Apply must have run on a response before a confirmation
 * can succeed. Both methods share the acknowledged set and the offered map under one lock.
 * Confirmed keys stay recorded, so a later Apply hides that revision, while a higher revision is
 * offered again. RemoveOfflineNotices is static and touches no session state.
 */
using System.Text.Json.Nodes;

namespace IntegrationHost.Server;

internal sealed class DesktopNoticeSession
{
    private readonly object sync = new();
    private readonly HashSet<string> acknowledged = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> offered = new(StringComparer.Ordinal);

    internal void Apply(JsonObject response)
    {
        lock (sync)
        {
            ApplyChannel(response, "startupNotice");
            ApplyChannel(response, "desktopGlobalNotice");
        }
    }

    private void ApplyChannel(JsonObject response, string channel)
    {
        // Clearing the old offer and nulling the channel first means every early return or caught
        // exception leaves the channel null, with nothing pending for confirmation.
        offered.Remove(channel);
        var node = response[channel];
        response[channel] = null;
        if (node is not JsonObject notice)
        {
            return;
        }
        try
        {
        if (!Guid.TryParse(Text(notice, "id", "Id"), out var id) || id == Guid.Empty)
        {
            return;
        }
        var revisionNode = notice["revision"] ?? notice["Revision"];
        // A missing revision becomes 0 and is rejected below; a non-integer value throws and is
        // swallowed by the catch.
        var revision = revisionNode is null ? 0 : revisionNode.GetValue<int>();
        var title = Text(notice, "title", "Title");
        var message = Text(notice, "message", "Message");
        if (revision <= 0 || !ValidText(title, 160) || !ValidText(message, 4000))
        {
            return;
        }
        var key = Key(channel, id, revision);
        if (acknowledged.Contains(key))
        {
            return;
        }
        offered[channel] = key;
        response[channel] = new JsonObject
        {
            ["id"] = id.ToString("D"),
            ["revision"] = revision,
            ["title"] = title,
            ["message"] = message
        };
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException or OverflowException)
        {
        }
    }

    internal bool Acknowledge(string channel, Guid id, int revision)
    {
        if ((channel != "startupNotice" && channel != "desktopGlobalNotice") || id == Guid.Empty || revision <= 0)
        {
            return false;
        }
        lock (sync)
        {
            var key = Key(channel, id, revision);
            if (acknowledged.Contains(key))
            {
                // Repeat confirmations succeed without needing a fresh offer.
                return true;
            }
            if (!offered.TryGetValue(channel, out var current) || current != key)
            {
                return false;
            }
            acknowledged.Add(key);
            offered.Remove(channel);
            return true;
        }
    }

    internal static void RemoveOfflineNotices(JsonNode? response)
    {
        if (response is not JsonObject result)
        {
            return;
        }
        // Both casings are dropped here, whereas Apply only rewrites the camelCase names.
        result.Remove("startupNotice");
        result.Remove("StartupNotice");
        result.Remove("desktopGlobalNotice");
        result.Remove("DesktopGlobalNotice");
    }

    /// <summary>
    /// For example, startupNotice with revision 3 gives "startupNotice:" plus the 32-digit id
    /// without hyphens plus ":3".
    /// </summary>
    private static string Key(string channel, Guid id, int revision) =>
        channel + ":" + id.ToString("N") + ":" + revision.ToString();

    private static string? Text(JsonObject value, string camel, string pascal) =>
        (value[camel] ?? value[pascal])?.GetValue<string>();

    private static bool ValidText(string? text, int maximum)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > maximum)
        {
            return false;
        }
        foreach (var character in text)
        {
            if (char.IsControl(character) && character != '\r' && character != '\n' && character != '\t')
            {
                return false;
            }
        }
        return true;
    }
}
