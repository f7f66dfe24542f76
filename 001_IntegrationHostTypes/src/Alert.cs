/*
 * Holds one alert's delivery settings, recipients, event selections and message templates, and
 * turns an event into message text. Alert carries the data. Clone and CopyDeliveryFrom duplicate
 * it, and ValidateInactivity checks the no-message window. AlertReasonMessages maps the enabled
 * event flags to AlertReason values and supplies default templates stored in ReasonMessages under
 * each reason's enum name. Its Render method fills ${...} placeholders in either the per-reason
 * template or the shared EmailBody.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    [Serializable()] [JsonObject]
    public class Alert
    {
        // Identity and enablement
        [System.ComponentModel.DefaultValue(AlertMethods.Unknown)]
        public AlertMethods AlertMethod { get; set; }
        public string Url { get; set; }
        public string FromEmailAddress { get; set; }
        /// <summary>
        /// The private setter lets only this class, as in Clone, replace the list; callers add and
        /// remove items.
        /// </summary>
        public List<string> ToEmailAddress { get; private set; } = new List<string>();
        public string SmtpServer { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsEnabled { get; set; }
        public Guid WorkflowId { get; set; }

        public bool UseGlobalDeliverySettings { get; set; }

        public bool RestrictInactivityToHours { get; set; }
        /// <summary>
        /// Returns a copy whose recipient list and reason-message dictionary are new collections,
        /// so editing the clone's recipients or templates leaves the original unchanged.
        /// </summary>
        public Alert Clone()
        {
            // MemberwiseClone copies references, so the list is rebuilt here; otherwise both
            // alerts would share one recipient list.
            Alert clone = (Alert)this.MemberwiseClone(); clone.ToEmailAddress = new List<string>(this.ToEmailAddress);
            // A null dictionary on the source becomes an empty one on the clone, so the clone
            // never carries a null ReasonMessages.
            clone.ReasonMessages = this.ReasonMessages == null ? new Dictionary<string, string>() : new Dictionary<string, string>(this.ReasonMessages); return clone;
        }

        /// <summary>
        /// Copies both the SMTP and the REST delivery fields whatever the method. It does not copy
        /// AlertMethod, recipients, event flags or templates.
        /// </summary>
        public void CopyDeliveryFrom(Alert source)
        {
            ContentType = source.ContentType; Url = source.Url;
            FromEmailAddress = source.FromEmailAddress; SmtpServer = source.SmtpServer;
            Port = source.Port; UserName = source.UserName; Password = source.Password;
            EnableSSL = source.EnableSSL; PassCredentials = source.PassCredentials;
        }

        /// <summary>
        /// Returns null when the settings are valid or inactivity alerts are off, otherwise a
        /// message for the user. For example, with the threshold at 0 it reports the 1–65535 range.
        /// With the window restricted and start = end = 540 it reports the time format, because an
        /// empty window is rejected.
        /// </summary>
        public string ValidateInactivity()
        {
            if (!this.AlertWhenNoMessagesReceived) return null;
            // Checked only when inactivity alerting is on; with the flag off, any threshold
            // passes.
            if (this.AlertWhenNoMessagesReceivedMinutes < 1 || this.AlertWhenNoMessagesReceivedMinutes > 65535)
                return "Enter an inactivity threshold between 1 and 65535 minutes.";
            // Start and end are minutes since midnight and must each lie in 0–1439. End may be
            // below start, for example 1320 to 360, because only equality is rejected.
            if (this.RestrictInactivityToHours &&
                (this.InactivityStartMinute < 0 || this.InactivityStartMinute >= 1440 ||
                 this.InactivityEndMinute < 0 || this.InactivityEndMinute >= 1440 ||
                 this.InactivityStartMinute == this.InactivityEndMinute))
                return "Enter different start and end times in 24-hour format (00:00–23:59).";
            return null;
        }

        // Email content
        public string EmailBody { get; set; }
        public bool UsePerReasonMessages { get; set; }
        /// <summary>
        /// Keys are AlertReason names as produced by ToString(), for example "IntegrationError".
        /// Values are templates that may contain ${...} placeholders.
        /// </summary>
        public Dictionary<string, string> ReasonMessages { get; set; } = new Dictionary<string, string>();
        public bool IsEmailBodyHTML { get; set; }
        [System.ComponentModel.DefaultValue("application/json")]
        public string ContentType { get; set; } = "application/json";

        // Delivery
        public bool EnableSSL { get; set; }
        public bool PassCredentials { get; set; }

        // Event selections
        public bool AlertWhenIntegrationStarted { get; set; }
        public bool AlertWhenIntegrationStopped { get; set; }
        public bool AlertOnIntegrationError { get; set; }
        public bool AlertOnResponseError { get; set; }
        public bool AlertWhenHostServiceStarted { get; set; }
        public bool AlertWhenHostServiceStopped { get; set; }
        public bool AlertWhenWorkflowNotification { get; set; }
        public bool AlertWhenNoMessagesReceived { get; set; }
        [System.ComponentModel.DefaultValue(60)]
        public int AlertWhenNoMessagesReceivedMinutes { get; set; } = 60;
        /// <summary>
        /// Minutes since midnight: 9 × 60 = 540 and 17 × 60 = 1020. ValidateInactivity enforces the
        /// 0–1439 range.
        /// </summary>
        public int InactivityStartMinute { get; set; } = 540; //Defaults to 9:00
        public int InactivityEndMinute { get; set; } = 1020; //Defaults to 17:00
    }

    /// <summary>
    /// Maps alert event flags to reasons, labels and templates, and renders message text for one
    /// reason.
    /// </summary>
    public static class AlertReasonMessages
    {
        /// <summary>
        /// Yields reasons in a fixed order. The two host-service reasons appear only when
        /// WorkflowId is Guid.Empty, so a workflow-bound alert with those flags set yields neither.
        /// </summary>
        public static IEnumerable<AlertReason> EnabledReasons(Alert alert)
        {
            if (alert.WorkflowId == Guid.Empty && alert.AlertWhenHostServiceStarted) yield return AlertReason.HostServiceStarted;
            if (alert.WorkflowId == Guid.Empty && alert.AlertWhenHostServiceStopped) yield return AlertReason.HostServiceStopped;
            if (alert.AlertWhenIntegrationStarted) yield return AlertReason.IntegrationStarted;
            if (alert.AlertWhenIntegrationStopped) yield return AlertReason.IntegrationStopped;
            if (alert.AlertOnIntegrationError) yield return AlertReason.IntegrationError;
            if (alert.AlertOnResponseError) yield return AlertReason.ResponseError;
            if (alert.AlertWhenWorkflowNotification) yield return AlertReason.WorkflowNotification;
            if (alert.AlertWhenNoMessagesReceived) yield return AlertReason.NoMessagesReceived;
        }

        public static string Label(AlertReason reason)
        {
            switch (reason)
            {
                case AlertReason.HostServiceStarted: return "Integration Service Started";
                case AlertReason.HostServiceStopped: return "Integration Service Stopped";
                case AlertReason.IntegrationStarted: return "Workflow Started";
                case AlertReason.IntegrationStopped: return "Workflow Stopped";
                case AlertReason.IntegrationError: return "Workflow Error";
                case AlertReason.ResponseError: return "Response Error";
                case AlertReason.WorkflowNotification: return "Workflow Notification";
                case AlertReason.NoMessagesReceived: return "No message received";
                // Reasons without a label here fall back to their enum name.
                default: return reason.ToString();
            }
        }

        public static string DefaultMessage(AlertReason reason)
        {
            switch (reason)
            {
                case AlertReason.HostServiceStarted: return "The Integration Host service has started.";
                case AlertReason.HostServiceStopped: return "The Integration Host service has stopped.";
                case AlertReason.IntegrationStarted: return "The workflow has started.";
                case AlertReason.IntegrationStopped: return "The workflow has stopped.";
                case AlertReason.IntegrationError: return "The workflow encountered an error: ${WorkflowError}";
                case AlertReason.ResponseError: return "An error occurred while processing a message: ${ResponseError}";
                case AlertReason.WorkflowNotification: return "${NotificationMessage}";
                case AlertReason.NoMessagesReceived: return "No message has been received within the configured inactivity period.";
                default: return "An alert was raised.";
            }
        }

        /// <summary>
        /// Uses the stored template when its key exists and the value is non-null. An empty string
        /// counts as a template and is returned as is, while a null value falls back to the
        /// default.
        /// </summary>
        public static string GetMessage(Alert alert, AlertReason reason)
        {
            string value;
            return alert.ReasonMessages != null && alert.ReasonMessages.TryGetValue(reason.ToString(), out value) && value != null
                ? value
                : DefaultMessage(reason);
        }

        /// <summary>
        /// Fills defaults only for enabled reasons whose entry is missing or null. It leaves
        /// existing text alone, including empty strings, and keeps entries for reasons that are no
        /// longer enabled. It does nothing while UsePerReasonMessages is off.
        /// </summary>
        public static void InitializeDefaults(Alert alert)
        {
            if (!alert.UsePerReasonMessages) return;
            if (alert.ReasonMessages == null) alert.ReasonMessages = new Dictionary<string, string>();
            foreach (AlertReason reason in EnabledReasons(alert))
            {
                string existing;
                if (!alert.ReasonMessages.TryGetValue(reason.ToString(), out existing) || existing == null)
                    alert.ReasonMessages[reason.ToString()] = DefaultMessage(reason);
            }
        }

        /// <summary>
        /// Matches any ${name} whose name has no braces, the same pattern Render replaces; null is
        /// treated as empty.
        /// </summary>
        public static bool HasPlaceholders(string body) { return Regex.IsMatch(body ?? string.Empty, @"\$\{[^{}]+\}"); }
        /// <summary>
        /// Matches only the three event-specific placeholders that Render fills from its arguments.
        /// </summary>
        public static bool HasEventPlaceholders(string body) { return Regex.IsMatch(body ?? string.Empty, @"\$\{(WorkflowError|ResponseError|NotificationMessage)\}"); }

        /// <summary>
        /// Picks the per-reason template or EmailBody (null becomes empty) and replaces each
        /// ${name}. For example, "Failed: ${WorkflowError}" rendered for IntegrationError with
        /// errorText "x" gives "Failed: x". The same template rendered for ResponseError gives
        /// "Failed: ".
        /// </summary>
        public static string Render(Alert alert, AlertReason reason, string notificationText, string errorText, Func<string, string> resolveGlobal = null)
        {
            string template = alert.UsePerReasonMessages ? GetMessage(alert, reason) : (alert.EmailBody ?? string.Empty);
            return Regex.Replace(template, @"\$\{([^{}]+)\}", delegate (Match match)
            {
            string replacement;
                switch (match.Groups[1].Value)
                {
                    // For a workflow error with no errorText, the notification text is used
                    // instead.
                    case "WorkflowError": replacement = reason == AlertReason.IntegrationError ? (errorText ?? notificationText) : null; break;
                    case "ResponseError": replacement = reason == AlertReason.ResponseError ? errorText : null; break;
                    case "NotificationMessage": replacement = reason == AlertReason.WorkflowNotification ? notificationText : null; break;
                    // Other placeholders are passed whole, including the ${ and }, to
                    // resolveGlobal. Without a resolver they stay in the text unchanged, and this
                    // branch skips HTML encoding.
                    default: return resolveGlobal != null ? resolveGlobal(match.Value) : match.Value;
                }
                // An event placeholder used with a non-matching reason, or given a null argument,
                // becomes an empty string.
                replacement = replacement ?? string.Empty;
                // For HTML bodies only the substituted value is encoded, so tags in the template
                // survive. CRLF is folded first so "a\r\nb" yields one break: "a<br />b". The
                // break tag is added after encoding, so it is not escaped.
                return alert.IsEmailBodyHTML
                    ? WebUtility.HtmlEncode(replacement).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br />")
                    : replacement;
            });
        }
    }

}
