/*
 * Data carriers for asking the user to approve a log read, sending back their decision and
 * returning the records read. They hold no logic. Arrays default to empty, except on
 * WorkflowDesignerMcpLogRecord, where Errors, ElidedValues and ValuePage stay null unless set.
 */
using System;
using System.Security.Cryptography;

namespace IntegrationHost.Types
{
    public sealed class WorkflowDesignerMcpLogApproval
    {
        public Guid RequestId { get; set; }
        public string WorkflowName { get; set; } = string.Empty;
        public string[] Parts { get; set; } = Array.Empty<string>();
        public int RecordCount { get; set; }
        public bool Trace { get; set; }
        public bool AlreadyApprovedForSession { get; set; }
    }

    public sealed class WorkflowDesignerMcpLogDecisionRequest
    {
        /// <summary>
        /// Defaults to 33 when the sender does not set it.
        /// </summary>
        public int SchemaVersion { get; set; } = 33;
        public Guid GrantId { get; set; }
        public Guid PageInstanceId { get; set; }
        public Guid BrowserSessionId { get; set; }
        public Guid RequestId { get; set; }
        public Guid TurnId { get; set; }
        public WorkflowDesignerMcpLogDecision Decision { get; set; }
    }

    public sealed class WorkflowDesignerMcpLogReadResult
    {
        public Guid WorkflowId { get; set; }
        public int Offset { get; set; }
        /// <summary>
        /// Records starts as an empty array, so it is null only if a caller assigns null.
        /// </summary>
        public WorkflowDesignerMcpLogRecord[] Records { get; set; } = Array.Empty<WorkflowDesignerMcpLogRecord>();
        /// <summary>
        /// Notice stays null unless it is set.
        /// </summary>
        public string Notice { get; set; }
    }

    public sealed class WorkflowDesignerMcpLogRecord
    {
        public string RecordId { get; set; }
        public DateTime Started { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string Response { get; set; }
        public string[] Errors { get; set; }
        public bool Truncated { get; set; }
        public WorkflowDesignerMcpElidedValue[] ElidedValues { get; set; }
        public WorkflowDesignerMcpValuePage ValuePage { get; set; }
    }
}
