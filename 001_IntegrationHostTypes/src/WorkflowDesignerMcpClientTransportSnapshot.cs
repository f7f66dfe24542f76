/*
 * Holds one mutable point-in-time record of a client transport: its state and the reason for it,
 * when it changed, counts of started, completed and aborted requests, the last request's duration,
 * and any observed credential rejection.
 */
using System;

namespace IntegrationHost.Types {
    public sealed class WorkflowDesignerMcpClientTransportSnapshot {
        public WorkflowDesignerMcpClientTransportState State { get; set; }
        public WorkflowDesignerMcpClientTransportReason Reason { get; set; }
        public DateTimeOffset ChangedAtUtc { get; set; }
        public long StartedRequestCount { get; set; }
        public long CompletedRequestCount { get; set; }
        public long AbortedRequestCount { get; set; }
        public int LastRequestDurationMilliseconds { get; set; }
        public bool CredentialRejectionObserved { get; set; }
        /// <summary>
        /// Starts as an empty string rather than null, so readers get a non-null code until a
        /// rejection sets one.
        /// </summary>
        public string CredentialRejectionReasonCode { get; set; } = string.Empty;
        public DateTimeOffset CredentialRejectedAtUtc { get; set; }
    }
}
