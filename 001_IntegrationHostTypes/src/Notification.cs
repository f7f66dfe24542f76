/*
 * A dashboard notification raised by a workflow or by the host itself. An empty WorkflowId marks
 * a server notification; UniquenessCode lets a later notice of the same kind replace an earlier one.
 */
using System;

using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    [Serializable]
    [JsonObject]
    public class Notification
    {
        public Notification() { }

        public Notification(string text, bool critical, string uniquenessCode)
        {
            Id = Guid.NewGuid();
            Date = DateTime.UtcNow;
            Text = text;
            Critical = critical;
            UniquenessCode = uniquenessCode;
        }

        public Guid Id { get; set; }
        public Guid WorkflowId { get; set; }
        public DateTime Date { get; set; }
        public bool Critical { get; set; }
        public string ActionCode { get; set; }
        public string UniquenessCode { get; set; }
        public string Text { get; set; }
    }
}
