/*
 * Describes a request to trace-run one workflow. It bundles the inbound message, a simulation
 * policy with per-activity entries, a preflight acknowledgement, determinism options and the trace
 * level. Every nested object, string and collection starts non-null, so a request built in code or
 * deserialized by Newtonsoft.Json with sections left out still has usable defaults. An explicit
 * null in the JSON still overrides them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    public sealed class WorkflowTraceExecutionRequest
    {
        /// <summary>
        /// Starts at 1 and keeps that value when the property is absent from the incoming JSON.
        /// </summary>
        public int ContractVersion { get; set; } = 1;
        public Guid WorkflowId { get; set; }
        public string WorkflowPatternJson { get; set; } = string.Empty;
        public string ExpectedRevision { get; set; } = string.Empty;
        public string ExpectedDraftScopeId { get; set; } = string.Empty;
        public Guid PageInstanceId { get; set; }
        public Guid BrowserSessionId { get; set; }
        public WorkflowTraceInboundInput Inbound { get; set; } = new WorkflowTraceInboundInput();
        public WorkflowTraceSimulationPolicy SimulationPolicy { get; set; } = new WorkflowTraceSimulationPolicy();
        public WorkflowTracePreflightAcknowledgement Preflight { get; set; } = new WorkflowTracePreflightAcknowledgement();
        public WorkflowTraceDeterminismOptions Determinism { get; set; } = new WorkflowTraceDeterminismOptions();
        /// <summary>
        /// Defaults to the Workflow level unless the caller picks another one.
        /// </summary>
        public WorkflowExecutionTraceLevel TraceLevel { get; set; } = WorkflowExecutionTraceLevel.Workflow;
        public bool CaptureProvenance { get; set; }
    }

    public sealed class WorkflowTraceInboundInput
    {
        public string Transport { get; set; } = string.Empty;
        public string MessageType { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an unset choice can be told apart from an explicit false.
        /// </summary>
        public bool? UseMessageTemplate { get; set; }
        public string TextPayload { get; set; } = string.Empty;
        public string Base64Payload { get; set; } = string.Empty;
        public Guid ReceiverSettingId { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }

    public sealed class WorkflowTraceSimulationPolicy
    {
        public bool EnforceSimulationOnly { get; set; }
        /// <summary>
        /// This is the only flag in the policy that starts as true; every other flag here starts as
        /// false.
        /// </summary>
        public bool RequireScriptedExternalSideEffects { get; set; } = true;
        public bool CapturePayloads { get; set; }
        public bool CaptureStepValues { get; set; }
        public bool AllowLookupTableReads { get; set; }
        /// <summary>
        /// Starts as an empty list, so a policy with no activity entries gives an empty list rather
        /// than null.
        /// </summary>
        public List<WorkflowTraceActivityPolicy> Activities { get; set; } = new List<WorkflowTraceActivityPolicy>();
    }

    public sealed class WorkflowTraceActivityPolicy
    {
        public Guid SettingId { get; set; }
        public int InvocationIndex { get; set; }
        public string ActivityFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Both enum properties start at their zero-valued member when they are not set.
        /// </summary>
        public WorkflowTraceActivityDisposition Disposition { get; set; }
        public WorkflowTraceScriptedResponseCaptureState ScriptedResponseCaptureState { get; set; }
        public string ScriptedResponseText { get; set; } = string.Empty;
        public string ScriptedResponseBase64 { get; set; } = string.Empty;
        public string ScriptedError { get; set; } = string.Empty;
        public Dictionary<string, string> ScriptedVariableChanges { get; set; } = new Dictionary<string, string>();
    }
}
