/*
 * Strips message content from log results and notifications for callers without content
 * permission, and refuses log searches that would probe content. ValidateHistoryQuery guards a
 * search before it runs, and History and Notification then build new objects instead of editing
 * the source.
 */
using DravaZo.MessageLog;
using IntegrationHost.Types;

namespace IntegrationHost.Server;

public sealed class LicenseHelperException : Exception
{
    public LicenseHelperException(string message) : base(message)
    {
    }
}

internal static class SafeOperationalProjection
{
    internal static void ValidateHistoryQuery(bool canViewPayload, string? searchText, bool searchActivities, bool searchResponse)
    {
        // Nonempty search text or either search flag counts as a content search, while an empty
        // string passes.
        if (!canViewPayload && (!string.IsNullOrEmpty(searchText) || searchActivities || searchResponse))
        {
            throw new UnauthorizedAccessException("Message content permission is required to search message logs.");
        }
    }

    internal static LogResults? History(LogResults? source)
    {
        if (source == null) return null;
        // Activities become an empty dictionary and failed items get a generic error, so no
        // per-activity data or original error text is returned.
        var logItems = (source.LogItems ?? []).Select(item => new LogItem
        {
            Id = item.Id,
            Instance = item.Instance,
            Status = item.Status,
            StartDate = item.StartDate,
            CompletedDate = item.CompletedDate,
            ErrorMessage = item.Status == LogItemStatus.Errored ? "Workflow processing failed." : null,
            Activities = new Dictionary<Guid, ActivityLogItem>()
        }).ToArray();
        // Variables per activity is forced false to match the emptied activities.
        return new LogResults
        {
            Counter = source.Counter,
            ServerCount = source.ServerCount,
            RecordVariablesPerActivity = false,
            LogItems = logItems
        };
    }

    internal static Notification? Notification(Notification? source, bool canViewPayload)
    {
        if (source == null) return null;
        // Text is kept only with permission, otherwise it shows only whether the notice was
        // critical. The action code also needs the system database readiness notice with an empty
        // workflow id.
        return new Notification
        {
            Id = source.Id,
            WorkflowId = source.WorkflowId,
            Date = source.Date,
            Critical = source.Critical,
            ActionCode = canViewPayload
                && source.WorkflowId == Guid.Empty
                && source.UniquenessCode == "SystemDatabaseReadiness"
                && source.ActionCode == "open-system-database"
                ? source.ActionCode
                : null,
            Text = canViewPayload ? source.Text : source.Critical ? "Workflow reported an error." : "Workflow notification."
        };
    }
}
