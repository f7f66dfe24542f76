/*
 * The get_runtime tool result: the host's health, one entry per visible workflow with its state,
 * counters and last message and error times, and the dashboard notifications.
 */
using System;

namespace IntegrationHost.Types
{
    public sealed class WorkflowDesignerMcpRuntimeResult
    {
        public string ServerName { get; set; }
        public DateTime ServerStartedUtc { get; set; }
        /// <summary>pending, valid, required or unavailable, as the last licence check reported.</summary>
        public string LicenseState { get; set; }
        public WorkflowDesignerMcpRuntimeWorkflow[] Workflows { get; set; } = Array.Empty<WorkflowDesignerMcpRuntimeWorkflow>();
        public Notification[] Notifications { get; set; } = Array.Empty<Notification>();
    }

    public sealed class WorkflowDesignerMcpRuntimeWorkflow
    {
        public Guid WorkflowId { get; set; }
        public string Name { get; set; }
        /// <summary>Running, Stopped or Disabled.</summary>
        public string State { get; set; }
        public long MessagesReceived { get; set; }
        public long Errors { get; set; }
        public DateTime? LastMessageUtc { get; set; }
        public DateTime? LastErrorUtc { get; set; }
        public string LastError { get; set; }
    }
}
