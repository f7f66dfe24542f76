/*
 * Defines the request and result shapes for workflow designer authoring operations. Input classes
 * point at an inspection, activities, fields and other items through opaque references, often
 * paired with fingerprints. Result classes report session versions before and after a change,
 * status and diff codes, timing figures and, in some cases, a follow-up inspection. The classes
 * hold no logic: every property is a plain getter and setter, and initializers fix what an object
 * keeps when a caller or deserializer leaves a property unset. SchemaVersion starts at 1 wherever
 * it appears, and every string and array property starts empty. Some nested objects start null
 * while others are created up front, which matters to any reader of them.
 */
using System;
using System.ComponentModel;
using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Toggles one activity's enabled state. Enabled has no initializer, so an object built without
    /// setting it asks for false.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityEnabledInput
    {
        public bool Enabled { get; set; }
        public int SchemaVersion { get; set; } = 1;
        /// <summary>
        /// This inspection reference and fingerprint pair recurs across most input classes. Both
        /// start empty, so an unset pair reads as empty strings rather than null.
        /// </summary>
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Names two activities by opaque reference: the one to move and the one it should come after.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityMoveAfterInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string AfterActivityOpaqueReference { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpActivityDeleteInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Combines a message type choice with optional template and configuration field changes in a
    /// single request.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityMessageTypeInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Hl7V2 when the caller does not set it.
        /// </summary>
        public WorkflowDesignerMcpMessageType MessageType { get; set; } = WorkflowDesignerMcpMessageType.Hl7V2;
        public string TemplateSlotOpaqueReference { get; set; } = string.Empty;
        public string TemplateSlotFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// ReplaceTemplate and ReplacementTemplate are set independently. Since the text starts
        /// empty, the flag alone shows whether a replacement was requested.
        /// </summary>
        public bool ReplaceTemplate { get; set; }
        public string ReplacementTemplate { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so this nested update is null unless a caller supplies one. Readers
        /// must allow for null.
        /// </summary>
        public WorkflowDesignerMcpActivityConfigurationFieldUpdateInput ConfigurationFieldUpdate { get; set; }
    }

    public sealed class WorkflowDesignerMcpMllpSenderConfigurationInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// DisplayNameIntent starts empty, so HasDisplayNameIntent is the only thing that differs
        /// between an unset name and one given as empty text.
        /// </summary>
        public bool HasDisplayNameIntent { get; set; }
        public string DisplayNameIntent { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        /// <summary>
        /// Port and TimeoutSeconds have no initializer and start at 0. Nothing in this type checks
        /// their range.
        /// </summary>
        public int Port { get; set; }
        public bool UseTls { get; set; }
        /// <summary>
        /// When left unset, Encoding starts at Utf8 and ResponseMode at Wait.
        /// </summary>
        public WorkflowDesignerMcpMllpEncoding Encoding { get; set; } = WorkflowDesignerMcpMllpEncoding.Utf8;
        public WorkflowDesignerMcpMllpResponseMode ResponseMode { get; set; } = WorkflowDesignerMcpMllpResponseMode.Wait;
        public bool KeepConnectionOpen { get; set; }
        public int TimeoutSeconds { get; set; }
        /// <summary>
        /// Unlike the scalar settings above, this starts null. A reader has to tell an absent
        /// single-property update from a present one.
        /// </summary>
        public WorkflowDesignerMcpMllpSenderSettingUpdate SinglePropertyUpdate { get; set; }
    }

    /// <summary>
    /// Pairs a chosen Property with one slot for each value kind: text, integer, flag, encoding and
    /// response mode. Slots left unset keep an empty string, 0, false, Utf8 and Wait.
    /// </summary>
    public sealed class WorkflowDesignerMcpMllpSenderSettingUpdate
    {
        /// <summary>
        /// Has no initializer, so Property takes the enum's zero value when not set.
        /// </summary>
        public WorkflowDesignerMcpMllpSenderSettingProperty Property { get; set; }
        public string StringValue { get; set; } = string.Empty;
        public int IntegerValue { get; set; }
        public bool BooleanValue { get; set; }
        public WorkflowDesignerMcpMllpEncoding EncodingValue { get; set; } = WorkflowDesignerMcpMllpEncoding.Utf8;
        public WorkflowDesignerMcpMllpResponseMode ResponseModeValue { get; set; } = WorkflowDesignerMcpMllpResponseMode.Wait;
    }

    public sealed class WorkflowDesignerMcpActivityTypeConversionInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Has no initializer, so TargetType takes the enum's zero value if the caller omits it.
        /// </summary>
        public WorkflowDesignerMcpBuiltInActivityType TargetType { get; set; }
    }

    public sealed class WorkflowDesignerMcpDraftNoteInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Uses ReceiverActivityOpaqueReference, where most other inputs here use
        /// ActivityOpaqueReference.
        /// </summary>
        public string ReceiverActivityOpaqueReference { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpDraftHistoryInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Count starts at 1 rather than 0, so a request that omits it asks for one rather than
        /// none.
        /// </summary>
        public int Count { get; set; } = 1;
    }

    public sealed class WorkflowDesignerMcpTimerReceiverConfigurationInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// IntervalSeconds and Iterations start at 0 and are not range-checked in this type.
        /// </summary>
        public int IntervalSeconds { get; set; }
        public bool StopAfterProcessing { get; set; }
        public int Iterations { get; set; }
        public bool FilterIfAnyActivityIsFiltered { get; set; }
    }

    public sealed class WorkflowDesignerMcpDicomSenderConfigurationInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string RemoteHost { get; set; } = string.Empty;
        public int RemotePort { get; set; }
        public string RemoteAeTitle { get; set; } = string.Empty;
        public string OurAeTitle { get; set; } = string.Empty;
        /// <summary>
        /// Starts at the Dicom member of its enum.
        /// </summary>
        public WorkflowDesignerMcpDicomMessageType MessageType { get; set; } = WorkflowDesignerMcpDicomMessageType.Dicom;
    }

    public sealed class WorkflowDesignerMcpDatabaseSenderConnectionReferenceInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Identifies a global variable by reference plus fingerprint, the same pairing used for
        /// the inspection.
        /// </summary>
        public string GlobalVariableOpaqueReference { get; set; } = string.Empty;
        public string GlobalVariableFingerprint { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpMappingAddInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Four references together define the mapping: source activity and field, then destination
        /// activity and field.
        /// </summary>
        public string SourceActivityOpaqueReference { get; set; } = string.Empty;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
        public string DestinationFieldOpaqueReference { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpSetVariableFromFieldInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty array, so an unset list has zero items rather than being null. An
        /// explicit null assignment still leaves null.
        /// </summary>
        public WorkflowDesignerMcpSetVariableFromFieldItemInput[] Items { get; set; } = System.Array.Empty<WorkflowDesignerMcpSetVariableFromFieldItemInput>();
    }

    public sealed class WorkflowDesignerMcpSetVariableFromFieldItemInput
    {
        public string SourceActivityOpaqueReference { get; set; } = string.Empty;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Each item gets its own intent object up front, so VariableNameIntent is non-null unless
        /// a caller replaces it with null.
        /// </summary>
        public WorkflowDesignerMcpVariableNameIntent VariableNameIntent { get; set; } = new WorkflowDesignerMcpVariableNameIntent();
    }

    public sealed class WorkflowDesignerMcpVariableNameIntent
    {
        /// <summary>
        /// RequestedName starts empty, so HasRequestedName is what separates a request for an empty
        /// name from no request at all.
        /// </summary>
        public bool HasRequestedName { get; set; }
        public string RequestedName { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpFieldPresenceFilterAddInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string SourceActivityOpaqueReference { get; set; } = string.Empty;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpFilterAddInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// StartsNewGroup and GroupConjunction sit on the request itself, beside the criterion's
        /// own Conjunction. GroupConjunction starts at And.
        /// </summary>
        public bool StartsNewGroup { get; set; }
        public WorkflowDesignerMcpFilterConjunction GroupConjunction { get; set; } = WorkflowDesignerMcpFilterConjunction.And;
        /// <summary>
        /// Has no initializer, so Preset takes the enum's zero value when not set.
        /// </summary>
        public WorkflowDesignerMcpFilterPreset Preset { get; set; }
        /// <summary>
        /// Created up front, so Criterion is non-null unless a caller sets it to null.
        /// </summary>
        public WorkflowDesignerMcpFilterCriterionInput Criterion { get; set; } = new WorkflowDesignerMcpFilterCriterionInput();
    }

    /// <summary>
    /// Holds a separate operator field for string, date and valid-message criteria next to Type.
    /// Any operator left unset keeps its default: Empty, InvalidDate or Valid.
    /// </summary>
    public sealed class WorkflowDesignerMcpFilterCriterionInput
    {
        public WorkflowDesignerMcpFilterCriterionType Type { get; set; } = WorkflowDesignerMcpFilterCriterionType.String;
        public WorkflowDesignerMcpFilterConjunction Conjunction { get; set; } = WorkflowDesignerMcpFilterConjunction.And;
        public bool Negated { get; set; }
        public bool CaseSensitive { get; set; }
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpStringFilterOperator StringOperator { get; set; } = WorkflowDesignerMcpStringFilterOperator.Empty;
        public WorkflowDesignerMcpDateFilterOperator DateOperator { get; set; } = WorkflowDesignerMcpDateFilterOperator.InvalidDate;
        public WorkflowDesignerMcpValidMessageFilterOperator ValidMessageOperator { get; set; } = WorkflowDesignerMcpValidMessageFilterOperator.Valid;
        /// <summary>
        /// Starts as a new operand whose Kind is the enum's zero value and whose text and reference
        /// slots are all empty.
        /// </summary>
        public WorkflowDesignerMcpFilterOperand Operand { get; set; } = new WorkflowDesignerMcpFilterOperand();
    }

    /// <summary>
    /// Pairs Kind with one slot for each operand source: literal text, workflow variable, message
    /// field and data table.
    /// </summary>
    public sealed class WorkflowDesignerMcpFilterOperand
    {
        public WorkflowDesignerMcpFilterOperandKind Kind { get; set; }
        public string LiteralText { get; set; } = string.Empty;
        public string WorkflowVariableOpaqueReference { get; set; } = string.Empty;
        public string MessageFieldOpaqueReference { get; set; } = string.Empty;
        public string DataTableOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Addresses an item inside an activity by item reference and item fingerprint, alongside the
    /// activity and inspection references.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuthoringItemDeleteInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string ItemOpaqueReference { get; set; } = string.Empty;
        public string ItemFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Carries a prepared change: an opaque reference, the session version expected as a long, and
    /// a semantic code and digest as strings.
    /// </summary>
    public sealed class WorkflowDesignerMcpPreparedMutation
    {
        public int SchemaVersion { get; set; } = 1;
        public string PreparedOpaqueReference { get; set; } = string.Empty;
        public long ExpectedSessionVersion { get; set; }
        public string PreparedSemanticCode { get; set; } = string.Empty;
        public string PreparedSemanticDigest { get; set; } = string.Empty;
    }

    /// <summary>
    /// ActivityType has no initializer and takes the enum's zero value. The pre and post session
    /// versions are longs that start at 0.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityCreateResult
    {
        public int SchemaVersion { get; set; } = 1;
        public long PreSessionVersion { get; set; }
        public long PostSessionVersion { get; set; }
        public WorkflowDesignerMcpActivityCreateType ActivityType { get; set; }
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string AfterActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so null stays distinct from every message type value, including the enum's
        /// zero value.
        /// </summary>
        public WorkflowDesignerMcpMessageType? InitialMessageType { get; set; }
        public string SemanticDiffCode { get; set; } = string.Empty;
        public string AuditStatusCode { get; set; } = string.Empty;
        /// <summary>
        /// Continuation starts null. Timing is created up front, so it is non-null unless replaced.
        /// </summary>
        public WorkflowDesignerMcpInspectionResult Continuation { get; set; }
        public WorkflowDesignerMcpOperationTimingDiagnostics Timing { get; set; } = new WorkflowDesignerMcpOperationTimingDiagnostics();
    }

    public sealed class WorkflowDesignerMcpOperationTimingDiagnostics
    {
        /// <summary>
        /// Durations are whole milliseconds stored as int, and counts are int. All of them start at
        /// 0, and InvocationModeCode starts empty.
        /// </summary>
        public string InvocationModeCode { get; set; } = string.Empty;
        public int OperationCount { get; set; }
        public int AtomicDocumentCommitCount { get; set; }
        public int PageBrokerRoundTripCount { get; set; }
        public int PrepareRoundTripMilliseconds { get; set; }
        public int AuthorizedApplyRoundTripMilliseconds { get; set; }
        public int PageApplyStoreAuditMilliseconds { get; set; }
        public int ApplyRoundTripOutsidePageMilliseconds { get; set; }
        public int PostCommitRevealScheduledMilliseconds { get; set; }
        public bool PostCommitRevealIsPresentationOnly { get; set; }
    }

    /// <summary>
    /// Reports one activity change: its kind, the activity references involved, and session
    /// versions before and after.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityChangeResult
    {
        public int SchemaVersion { get; set; } = 1;
        public long PreSessionVersion { get; set; }
        public long PostSessionVersion { get; set; }
        public WorkflowDesignerMcpActivityChangeKind ChangeKind { get; set; }
        public string TargetActivityOpaqueReference { get; set; } = string.Empty;
        public string CurrentActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Keeps both a single current item reference and an array of them. Each starts empty.
        /// </summary>
        public string CurrentItemOpaqueReference { get; set; } = string.Empty;
        public string[] CurrentItemOpaqueReferences { get; set; } = Array.Empty<string>();
        public string AfterActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Enabled defaults to false, so when HasEnabledState is false, a false Enabled does not
        /// mean a disabled state was reported.
        /// </summary>
        public bool HasEnabledState { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Starts as an empty array, so a result with no configuration fields listed is not null.
        /// </summary>
        public string[] ConfigurationFieldCodes { get; set; } = Array.Empty<string>();
        public string SemanticDiffCode { get; set; } = string.Empty;
        public string AuditStatusCode { get; set; } = string.Empty;
        public WorkflowDesignerMcpInspectionResult Continuation { get; set; }
        public WorkflowDesignerMcpOperationTimingDiagnostics Timing { get; set; } = new WorkflowDesignerMcpOperationTimingDiagnostics();
    }

    /// <summary>
    /// SessionVersion is a long starting at 0. RequiresFreshInspection starts false.
    /// </summary>
    public sealed class WorkflowDesignerMcpAiTurnResult
    {
        public int SchemaVersion { get; set; } = 1;
        public string TurnOpaqueReference { get; set; } = string.Empty;
        public string StatusCode { get; set; } = string.Empty;
        public long SessionVersion { get; set; }
        public bool RequiresFreshInspection { get; set; }
    }

    public sealed class WorkflowDesignerMcpAiTurnActionResult
    {
        public int SchemaVersion { get; set; } = 1;
        public string StatusCode { get; set; } = string.Empty;
        public long SessionVersion { get; set; }
        public bool AwaitingUserDisposition { get; set; }
        /// <summary>
        /// Final inspection captured before completion. Compare WorkflowName, activities, code and template slots to the requested source.
        /// Report every TemplateSlots[].UnresolvedBindings occurrence; completing a turn does not mean the workflow is fully reconstructed.
        /// </summary>
        [Description("Final inspection captured before completion. Compare WorkflowName, activities, code and template slots to the requested source. Report every TemplateSlots[].UnresolvedBindings occurrence; completing a turn does not mean the workflow is fully reconstructed.")]
        public WorkflowDesignerMcpInspectionResult ReconstructionInspection { get; set; }
        /// <summary>
        /// Defaults to false. ReconstructionInspection above has no initializer and starts null.
        /// </summary>
        public bool RequiresBindingReconciliation { get; set; }
    }
    /// <summary>
    /// Unlike Continuation in the change and create results, Change and Inspection are created up
    /// front. Both are non-null unless replaced.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityTypeConversionResult
    {
        public int SchemaVersion { get; set; } = 1;
        public WorkflowDesignerMcpActivityChangeResult Change { get; set; } = new WorkflowDesignerMcpActivityChangeResult();
        public WorkflowDesignerMcpInspectionResult Inspection { get; set; } = new WorkflowDesignerMcpInspectionResult();
    }

    public sealed class WorkflowDesignerMcpDraftHistoryResult
    {
        public int SchemaVersion { get; set; } = 1;
        public string StatusCode { get; set; } = string.Empty;
        public long PreSessionVersion { get; set; }
        public long PostSessionVersion { get; set; }
        /// <summary>
        /// Has no initializer, so Action takes the enum's zero value when not set.
        /// </summary>
        public WorkflowDesignerMcpDraftHistoryAction Action { get; set; }
        /// <summary>
        /// RequestedCount starts at 1, matching the history input's Count, while AppliedCount
        /// starts at 0. An unset result therefore shows one requested and none applied.
        /// </summary>
        public int RequestedCount { get; set; } = 1;
        public int AppliedCount { get; set; }
        /// <summary>
        /// CanUndo and CanRedo both start false when not set.
        /// </summary>
        public bool CanUndo { get; set; }
        public bool CanRedo { get; set; }
    }
}
