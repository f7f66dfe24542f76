/*
 * Data shapes for running restricted code during a trace. A step names its activity setting,
 * component setting, trace step and action index, and carries both runtime and trace code with its
 * declared variables. An invocation supplies string variables plus the received, current and
 * response messages. A result reports success or skip, a diagnostic code, the source kind, the
 * messages afterwards and the variable changes. Three of the types carry no members.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public sealed class WorkflowTracePreflightAcknowledgement
    {
    }

    public sealed class WorkflowTraceDeterminismOptions
    {
    }

    public sealed class WorkflowTraceExecutionResult
    {
    }

    public sealed class WorkflowTraceRestrictedCodeStep
    {
        public Guid ActivitySettingId { get; set; }
        public Guid ComponentSettingId { get; set; }
        public Guid TraceStepId { get; set; }
        public int ActionIndex { get; set; }
        public string RuntimeCode { get; set; } = string.Empty;
        public string TraceCode { get; set; } = string.Empty;
        public List<string> DeclaredVariables { get; set; } = new List<string>();
    }

    public sealed class WorkflowTraceRestrictedCodeMessage
    {
        public string Text { get; set; } = string.Empty;
        public int MessageType { get; set; }
    }

    public sealed class WorkflowTraceRestrictedCodeInvocation
    {
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();
        public WorkflowTraceRestrictedCodeMessage ReceivedMessage { get; set; }
        public WorkflowTraceRestrictedCodeMessage CurrentMessage { get; set; }
        public WorkflowTraceRestrictedCodeMessage ResponseMessage { get; set; }
        /// <summary>
        /// Set when the current message is the received message, alongside the separate
        /// CurrentMessage and ReceivedMessage fields.
        /// </summary>
        public bool CurrentMessageIsReceivedMessage { get; set; }
    }

    public sealed class WorkflowTraceRestrictedCodeResult
    {
        public bool Succeeded { get; set; }
        public bool Skipped { get; set; }
        public string DiagnosticCode { get; set; } = string.Empty;
        public WorkflowTraceRestrictedCodeSourceKind SourceKind { get; set; }
        public WorkflowTraceRestrictedCodeMessage ReceivedMessage { get; set; }
        public WorkflowTraceRestrictedCodeMessage CurrentMessage { get; set; }
        public WorkflowTraceRestrictedCodeMessage ResponseMessage { get; set; }
        /// <summary>
        /// Starts empty; both names and values are plain strings, as in the invocation's Variables.
        /// </summary>
        public Dictionary<string, string> VariableChanges { get; set; } = new Dictionary<string, string>();
    }
}
