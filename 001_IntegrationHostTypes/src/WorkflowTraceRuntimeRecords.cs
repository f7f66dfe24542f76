/*
 * Plain data records with no behaviour: execution-trace events, provenance checkpoints and
 * contributions, message snapshots, condition checks, captured side effects with their payloads
 * and parameters, restricted-code outcomes, and the designer's catalog of custom activities and
 * transformers with their messages, parameters and variables. Most strings start as empty strings
 * and every list as a new empty list, so a freshly built object can be read and enumerated without
 * null checks. Reference members such as the message snapshots, Payload, InMessage and OutMessage,
 * and a few strings like Value, DefaultValue and ValidationRegex, start as null instead.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// One execution-trace event that the workflow runtime hands to its trace sink.
    /// </summary>
    public sealed class WorkflowExecutionTraceEvent
    {
        public long Sequence { get; set; }
        public string ExecutionId { get; set; } = string.Empty;
        public WorkflowExecutionTraceLevel Level { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the offset alongside the instant, so two timestamps compare by
        /// instant even when stored with different offsets; the type itself does not force the
        /// offset to be zero.
        /// </summary>
        public DateTimeOffset TimestampUtc { get; set; }
        public Guid WorkflowId { get; set; }
        public int WorkflowInstanceId { get; set; }
        public Guid SettingId { get; set; }
        public string Direction { get; set; } = string.Empty;
        public string Transport { get; set; } = string.Empty;
        public string Phase { get; set; } = string.Empty;
        public string Outcome { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
    }

    /// <summary>
    /// What a trace run recorded about where each value came from and where it went.
    /// </summary>
    public sealed class WorkflowTraceProvenance
    {
        /// <summary>
        /// The empty defaults only hold for objects whose lists were never assigned: these setters
        /// accept any list, including null.
        /// </summary>
        public List<WorkflowTraceProvenanceCheckpoint> Checkpoints { get; set; } = new List<WorkflowTraceProvenanceCheckpoint>();
        public List<WorkflowTraceProvenanceContribution> Contributions { get; set; } = new List<WorkflowTraceProvenanceContribution>();
    }

    public sealed class WorkflowTraceProvenanceCheckpoint
    {
        public long Sequence { get; set; }
        public Guid ActivitySettingId { get; set; }
        public Guid ComponentSettingId { get; set; }
        public int ActionIndex { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string SourceValue { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;
        public string DestinationValue { get; set; } = string.Empty;
        public string VariableName { get; set; } = string.Empty;
        /// <summary>
        /// Both snapshots start as null and nothing here fills them, so a checkpoint may carry
        /// neither, one or both.
        /// </summary>
        public WorkflowTraceMessageSnapshot BeforeMessage { get; set; }
        public WorkflowTraceMessageSnapshot AfterMessage { get; set; }
        /// <summary>
        /// The default Dictionary comparer is case-sensitive and ordinal, so variable names that
        /// differ only in case become separate keys.
        /// </summary>
        public Dictionary<string, string> VariablesBefore { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> VariablesAfter { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// This flag is stored apart from ConditionChecks; nothing in these types ties an empty
        /// list to a false flag or the reverse.
        /// </summary>
        public bool ConditionEvaluationCaptured { get; set; }
        public List<WorkflowTraceConditionCheck> ConditionChecks { get; set; } = new List<WorkflowTraceConditionCheck>();
    }

    public sealed class WorkflowTraceProvenanceContribution
    {
        public long Sequence { get; set; }
        public long CheckpointSequence { get; set; }
        public Guid ActivitySettingId { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string SourceValue { get; set; } = string.Empty;
        public string SourceTemplateProperty { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to -1, which no string index can be, so an unset template position stays
        /// distinguishable from a start at 0; SourceTemplateLength has no such marker and defaults
        /// to 0.
        /// </summary>
        public int SourceTemplateStart { get; set; } = -1;
        public int SourceTemplateLength { get; set; }
        public string DestinationPath { get; set; } = string.Empty;
        public string DestinationValue { get; set; } = string.Empty;
        /// <summary>
        /// Unlike SourceTemplateStart, this defaults to 0, so an unset destination position looks
        /// the same as one starting at the first character.
        /// </summary>
        public int DestinationStart { get; set; }
        public int DestinationLength { get; set; }
        public string VariableName { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
    }

    public sealed class WorkflowTraceMessageSnapshot
    {
        public Guid SettingId { get; set; }
        public string Direction { get; set; } = string.Empty;
        public string MessageType { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// One filter criterion or group separator as evaluated during a trace run.
    /// </summary>
    public sealed class WorkflowTraceConditionCheck
    {
        public int Index { get; set; }
        public string Kind { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string Conjunction { get; set; } = string.Empty;
        public bool Evaluated { get; set; }
        /// <summary>
        /// Nullable, so a result that was never set stays null rather than reading as false;
        /// Evaluated is kept as its own flag beside it.
        /// </summary>
        public bool? Result { get; set; }
        public string SourcePath { get; set; } = string.Empty;
        public string SourceValue { get; set; } = string.Empty;
        public string ComparisonPath { get; set; } = string.Empty;
        public string ComparisonValue { get; set; } = string.Empty;
        public string FailureKind { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Guid.Empty until something assigns it.
        /// </summary>
        public Guid FailureSettingId { get; set; }
        public string Detail { get; set; } = string.Empty;
    }

    /// <summary>
    /// An outside effect (sender, notification, custom or code transformer) that a trace run simulated or let run.
    /// </summary>
    public sealed class WorkflowTraceCapturedSideEffect
    {
        public Guid SettingId { get; set; }
        public int InvocationIndex { get; set; }
        public string Transport { get; set; } = string.Empty;
        /// <summary>
        /// Starts as the enum value 0 until assigned, whether or not 0 is a named member.
        /// </summary>
        public WorkflowTraceActivityDisposition Disposition { get; set; }
        public string RequestSummary { get; set; } = string.Empty;
        public string Outcome { get; set; } = string.Empty;
        /// <summary>
        /// Payload starts as null; PayloadOmittedByLimit is a separate flag, so a null payload
        /// alone does not tell whether a limit left it out.
        /// </summary>
        public WorkflowTraceInvocationPayload Payload { get; set; }
        public bool PayloadOmittedByLimit { get; set; }
    }

    public sealed class WorkflowTraceInvocationPayload
    {
        /// <summary>
        /// Message types here are plain ints, not an enum, so any integer can be stored; the same
        /// holds for ResponseMessageType and the designer's MessageTypeValue fields.
        /// </summary>
        public int RequestMessageType { get; set; }
        public string RequestText { get; set; } = string.Empty;
        public bool RequestTruncated { get; set; }
        public bool ResponseCaptured { get; set; }
        public int ResponseMessageType { get; set; }
        public string ResponseText { get; set; } = string.Empty;
        public bool ResponseTruncated { get; set; }
        public List<WorkflowTraceParameterValue> Parameters { get; set; } = new List<WorkflowTraceParameterValue>();
        public bool ParametersTruncated { get; set; }
    }

    public sealed class WorkflowTraceParameterValue
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Value has no initializer and so starts as null, unlike the other strings here; IsNull is
        /// a separate flag that this class does not keep in step with Value.
        /// </summary>
        public string Value { get; set; }
        public bool IsNull { get; set; }
        public bool IsTruncated { get; set; }
    }

    public sealed class WorkflowTraceRestrictedCodeOutcome
    {
        public Guid ActivitySettingId { get; set; }
        public Guid ComponentSettingId { get; set; }
        public Guid TraceStepId { get; set; }
        public int ActionIndex { get; set; }
        public WorkflowTraceRestrictedCodeSourceKind SourceKind { get; set; }
        public bool Skipped { get; set; }
        public bool Succeeded { get; set; }
        public string DiagnosticCode { get; set; } = string.Empty;
        public int VariableAssignmentCount { get; set; }
        /// <summary>
        /// The list and UnavailableVariablesTruncated are set independently, and
        /// VariableAssignmentCount is stored as its own number rather than derived from any list
        /// here.
        /// </summary>
        public List<string> UnavailableVariables { get; set; } = new List<string>();
        public bool UnavailableVariablesTruncated { get; set; }
    }

    /// <summary>
    /// The installed extension providers' activities and transformers, as the designer lists them.
    /// </summary>
    public sealed class WorkflowDesignerExtensionCatalog
    {
        public List<WorkflowDesignerCustomExtensionItem> CustomActivities { get; set; } = new List<WorkflowDesignerCustomExtensionItem>();
        public List<WorkflowDesignerCustomExtensionItem> CustomTransformers { get; set; } = new List<WorkflowDesignerCustomExtensionItem>();
    }

    public sealed class WorkflowDesignerCustomExtensionItem
    {
        public string TypeName { get; set; } = string.Empty;
        public List<string> LegacyTypeNames { get; set; } = new List<string>();
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, unlike every other bool in this file, so a new item counts as visible
        /// until something sets it to false.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        public List<int> SupportedMessageTypes { get; set; } = new List<int>();
        /// <summary>
        /// InMessage and OutMessage start as null, so an item built without them has no message
        /// description at all rather than an empty one.
        /// </summary>
        public WorkflowDesignerCustomInMessage InMessage { get; set; }
        public WorkflowDesignerCustomOutMessage OutMessage { get; set; }
        public List<WorkflowDesignerCustomParameter> Parameters { get; set; } = new List<WorkflowDesignerCustomParameter>();
        public List<WorkflowDesignerCustomVariable> Variables { get; set; } = new List<WorkflowDesignerCustomVariable>();
    }

    public sealed class WorkflowDesignerCustomInMessage
    {
        public int MessageTypeValue { get; set; }
        public string SampleMessage { get; set; } = string.Empty;
        public bool UserCanEditTemplate { get; set; }
    }

    public sealed class WorkflowDesignerCustomOutMessage
    {
        public int MessageTypeValue { get; set; }
        public int DefaultMessageTypeValue { get; set; }
        public string SampleMessage { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerCustomVariable
    {
        public string Name { get; set; } = string.Empty;
        public string SampleValue { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerCustomParameter
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsRequired { get; set; }
        /// <summary>
        /// DefaultValue starts as null while EditorType and Purpose start as "Text"; null and an
        /// empty string stay distinct here.
        /// </summary>
        public string DefaultValue { get; set; }
        public string EditorType { get; set; } = "Text";
        public string Purpose { get; set; } = "Text";
        public List<string> Options { get; set; } = new List<string>();
        /// <summary>
        /// ValidationRegex and ValidationMessage start as null; the pattern is held only as text
        /// and is not compiled or checked by this class.
        /// </summary>
        public string ValidationRegex { get; set; }
        public string ValidationMessage { get; set; }
        public bool AllowVariableBinding { get; set; }
        public bool IsOutputVariableName { get; set; }
    }
}
