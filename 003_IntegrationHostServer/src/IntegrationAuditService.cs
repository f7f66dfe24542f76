/*
 * The audit trail of administrative actions: one JSON line per action, appended to a file per
 * day under Audit in the security directory, with when, who (the authenticated name, the sign-in
 * session id and the remote address), what (category, action, outcome, resource) and the values
 * the caller chose to record. Callers leave secrets out of the values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IntegrationHost.Authorization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

internal static class IntegrationAuditService
{
    private static readonly object Gate = new();

    internal static void RecordAction(HttpContext context, string category, string action, string outcome, string resourceKind, string resourceId, string resourceName, string message, Dictionary<string, string> values)
    {
        var entry = new
        {
            TimeUtc = DateTime.UtcNow,
            User = context?.User?.Identity?.IsAuthenticated == true ? context.User.Identity.Name ?? context.User.Identity.AuthenticationType : string.Empty,
            SessionHash = HashedSession(context),
            RemoteAddress = context?.Connection?.RemoteIpAddress?.ToString() ?? string.Empty,
            Category = category,
            Action = action,
            Outcome = outcome,
            ResourceKind = resourceKind,
            ResourceId = resourceId,
            ResourceName = resourceName,
            Message = message,
            Values = values ?? new Dictionary<string, string>()
        };
        string directory = Path.Combine(AdminSecurityService.SecurityDirectoryPath, "Audit");
        lock (Gate)
        {
            AdminSecurityStorageDirectory.EnsureSecureForCreation(directory);
            var options = new FileStreamOptions { Mode = FileMode.Append, Access = FileAccess.Write, Share = FileShare.Read };
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var writer = new StreamWriter(new FileStream(Path.Combine(directory, "audit-" + entry.TimeUtc.ToString("yyyyMMdd") + ".jsonl"), options), new UTF8Encoding(false));
            writer.WriteLine(JsonConvert.SerializeObject(entry, Formatting.None));
        }
    }

    /// <summary>An action on one workflow, recorded under the Workflow category.</summary>
    internal static void RecordWorkflowAction(HttpContext context, string action, string outcome, Guid workflowId, string workflowName, string message)
        => RecordAction(context, "Workflow", action, outcome, "Workflow", workflowId.ToString("D"), workflowName, message, null);

    /// <summary>The session is recorded by a short hash of its cookie, never by the cookie itself.</summary>
    private static string HashedSession(HttpContext context)
    {
        string token = AdminCookieHelper.GetCookieValue(context?.Request?.Headers.Cookie.ToString(), AdminSecurityService.SessionCookieName);
        return string.IsNullOrEmpty(token) ? string.Empty : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(token)))[..16];
    }
}
