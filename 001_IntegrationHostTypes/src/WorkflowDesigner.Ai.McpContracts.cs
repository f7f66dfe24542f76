/*
 * Defines the JSON-serializable request and result shapes exchanged when an assistant inspects and
 * edits a workflow draft, plus a two-way copy between alert settings and the host's Alert object.
 * A caller first obtains an inspection receipt. Each mutation input then repeats that inspection's
 * opaque reference and fingerprint, with the reference and, where given, fingerprint of each
 * activity, field, slot or variable it touches. Results report the session version before and
 * after the change, audit and diff codes, optional continuation inspections and timing. Most
 * strings default to empty and most nested objects to new instances, so a freshly constructed or
 * partly filled request never holds null in those members unless JSON sets null explicitly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Flat, serializable copy of an Alert's settings: FromAlert snapshots an existing alert, and
    /// ApplyTo writes every field here onto a clone of an alert. Recipients and ReasonMessages are
    /// plain arrays and dictionaries here, not the Alert's own collection types.
    /// </summary>
    public sealed class WorkflowDesignerMcpAlertSettings
    {
        public bool IsEnabled { get; set; }
        public AlertMethods AlertMethod { get; set; }
        public bool AlertWhenIntegrationStarted { get; set; }
        public bool AlertWhenIntegrationStopped { get; set; }
        public bool AlertOnIntegrationError { get; set; }
        public bool AlertOnResponseError { get; set; }
        public bool AlertWhenWorkflowNotification { get; set; }
        public bool AlertWhenHostServiceStarted { get; set; }
        public bool AlertWhenHostServiceStopped { get; set; }
        public bool AlertWhenNoMessagesReceived { get; set; }
        /// <summary>
        /// Default used only when a new settings object is built directly; FromAlert overwrites it
        /// with the alert's own value.
        /// </summary>
        public int AlertWhenNoMessagesReceivedMinutes { get; set; } = 60;
        public bool RestrictInactivityToHours { get; set; }
        /// <summary>
        /// The defaults 540 and 1020 are set here, not read from Alert, so they can differ from a
        /// fresh Alert's defaults, unlike InactivityDaysOfWeek below.
        /// </summary>
        public int InactivityStartMinute { get; set; } = 540;
        public int InactivityEndMinute { get; set; } = 1020;
        /// <summary>
        /// Builds a throwaway Alert on every construction just to read its default day list, so
        /// this default follows whatever Alert's constructor sets.
        /// </summary>
        public DayOfWeek[] InactivityDaysOfWeek { get; set; } = new Alert().InactivityDaysOfWeek;
        public string EmailBody { get; set; } = string.Empty;
        public bool UsePerReasonMessages { get; set; }
        public bool IsEmailBodyHTML { get; set; }
        /// <summary>
        /// Maps to Alert.ToEmailAddress; the name differs on each side, so a rename must touch
        /// FromAlert and ApplyTo together.
        /// </summary>
        public string[] Recipients { get; set; } = Array.Empty<string>();
        public Dictionary<string, string> ReasonMessages { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Copies field by field from the alert. The day list is copied into a new array, and null
        /// stays null. Reason messages go into a new dictionary, with a null source becoming an
        /// empty one. The alert itself must not be null, since its members are read directly.
        /// </summary>
        public static WorkflowDesignerMcpAlertSettings FromAlert(Alert alert) => new WorkflowDesignerMcpAlertSettings
        {
            IsEnabled = alert.IsEnabled,
            AlertMethod = alert.AlertMethod,
            AlertWhenIntegrationStarted = alert.AlertWhenIntegrationStarted,
            AlertWhenIntegrationStopped = alert.AlertWhenIntegrationStopped,
            AlertOnIntegrationError = alert.AlertOnIntegrationError,
            AlertOnResponseError = alert.AlertOnResponseError,
            AlertWhenWorkflowNotification = alert.AlertWhenWorkflowNotification,
            AlertWhenHostServiceStarted = alert.AlertWhenHostServiceStarted,
            AlertWhenHostServiceStopped = alert.AlertWhenHostServiceStopped,
            AlertWhenNoMessagesReceived = alert.AlertWhenNoMessagesReceived,
            AlertWhenNoMessagesReceivedMinutes = alert.AlertWhenNoMessagesReceivedMinutes,
            RestrictInactivityToHours = alert.RestrictInactivityToHours,
            InactivityStartMinute = alert.InactivityStartMinute,
            InactivityEndMinute = alert.InactivityEndMinute,
            InactivityDaysOfWeek = alert.InactivityDaysOfWeek?.ToArray(),
            EmailBody = alert.EmailBody,
            UsePerReasonMessages = alert.UsePerReasonMessages,
            IsEmailBodyHTML = alert.IsEmailBodyHTML,
            Recipients = alert.ToEmailAddress.ToArray(),
            ReasonMessages = new Dictionary<string, string>(alert.ReasonMessages ?? new Dictionary<string, string>())
        };

        /// <summary>
        /// Returns a modified clone and never assigns to existing's own properties; any Alert
        /// member not listed here keeps whatever value Clone gives the result. Calling
        /// FromAlert(a).ApplyTo(a) carries each mapped value back unchanged. existing must not be
        /// null, because Clone is called on it.
        /// </summary>
        public Alert ApplyTo(Alert existing)
        {
            var result = existing.Clone();
            result.IsEnabled = IsEnabled;
            result.AlertMethod = AlertMethod;
            result.AlertWhenIntegrationStarted = AlertWhenIntegrationStarted;
            result.AlertWhenIntegrationStopped = AlertWhenIntegrationStopped;
            result.AlertOnIntegrationError = AlertOnIntegrationError;
            result.AlertOnResponseError = AlertOnResponseError;
            result.AlertWhenWorkflowNotification = AlertWhenWorkflowNotification;
            result.AlertWhenHostServiceStarted = AlertWhenHostServiceStarted;
            result.AlertWhenHostServiceStopped = AlertWhenHostServiceStopped;
            result.AlertWhenNoMessagesReceived = AlertWhenNoMessagesReceived;
            result.AlertWhenNoMessagesReceivedMinutes = AlertWhenNoMessagesReceivedMinutes;
            result.RestrictInactivityToHours = RestrictInactivityToHours;
            result.InactivityStartMinute = InactivityStartMinute;
            result.InactivityEndMinute = InactivityEndMinute;
            // Copied again so later edits to this DTO's array cannot alter the returned alert;
            // null passes through as null.
            result.InactivityDaysOfWeek = InactivityDaysOfWeek?.ToArray();
            result.EmailBody = EmailBody;
            result.UsePerReasonMessages = UsePerReasonMessages;
            result.IsEmailBodyHTML = IsEmailBodyHTML;
            // Clear before AddRange makes Recipients a full replacement, not a merge. With two old
            // addresses and Recipients of one, the result holds one.
            result.ToEmailAddress.Clear();
            // A null Recipients, possible after JSON sets it to null, clears the list instead of
            // throwing.
            result.ToEmailAddress.AddRange(Recipients ?? Array.Empty<string>());
            // A null ReasonMessages also yields an empty dictionary, matching FromAlert's
            // handling.
            result.ReasonMessages = new Dictionary<string, string>(ReasonMessages ?? new Dictionary<string, string>());
            return result;
        }
    }

    /// <summary>
    /// Returned by an inspection. Its OpaqueReference and Fingerprint are the pair that mutation
    /// inputs carry as InspectionOpaqueReference and InspectionFingerprint.
    /// </summary>
    public sealed class WorkflowDesignerMcpInspectionReceipt
    {
        /// <summary>
        /// SchemaVersion starts at 1 in every contract here, so a payload that omits it
        /// deserializes as version 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public long SessionVersion { get; set; }
        /// <summary>
        /// Defaults to false, so a receipt built without setting it reports preparation as
        /// unavailable.
        /// </summary>
        public bool MutationPreparationAvailable { get; set; }
    }

    /// <summary>
    /// Asks for a new activity placed relative to the anchor activity. The custom declaration
    /// reference and fingerprint stay empty unless a custom type is involved.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityCreateInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string AnchorActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Because of this initializer, a JSON request that omits ActivityType asks for an
        /// MllpSender, not the enum's zero value.
        /// </summary>
        public WorkflowDesignerMcpActivityCreateType ActivityType { get; set; } = WorkflowDesignerMcpActivityCreateType.MllpSender;
        /// <summary>
        /// Nullable, so leaving it out is distinct from choosing any message type.
        /// </summary>
        public WorkflowDesignerMcpMessageType? InitialMessageType { get; set; }
        public string CustomDeclarationOpaqueReference { get; set; } = string.Empty;
        public string CustomDeclarationFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Sets one activity's enabled flag. Enabled defaults to false, so omitting it in JSON requests
    /// disabling.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityEnabledInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Reorders one activity after another, using the same inspection reference and fingerprint
    /// pair as the other inputs.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityMoveAfterInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        // Empty means move the activity to the beginning of its current collection.
        public string AfterActivityOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Names only the activity to delete; there are no options beyond the inspection pair.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityDeleteInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Changes an activity's message type, with an optional template replacement and an optional
    /// configuration field change carried in one request.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityMessageTypeInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpMessageType MessageType { get; set; } = WorkflowDesignerMcpMessageType.Hl7V2;
        /// <summary>
        /// The slot reference, slot fingerprint and replacement text below are meaningful together
        /// with this flag, which defaults to false.
        /// </summary>
        public bool ReplaceTemplate { get; set; }
        public string TemplateSlotOpaqueReference { get; set; } = string.Empty;
        public string TemplateSlotFingerprint { get; set; } = string.Empty;
        public string ReplacementTemplate { get; set; } = string.Empty;
        /// <summary>
        /// No initializer, so this stays null when omitted, unlike most nested inputs here.
        /// </summary>
        public WorkflowDesignerMcpActivityConfigurationFieldUpdateInput ConfigurationFieldUpdate { get; set; }
    }

    /// <summary>
    /// Carries a full set of MLLP sender settings and an optional SinglePropertyUpdate for changing
    /// just one setting.
    /// </summary>
    public sealed class WorkflowDesignerMcpMllpSenderConfigurationInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Needed because DisplayNameIntent defaults to empty: the string alone cannot tell "no
        /// name given" from "set an empty name".
        /// </summary>
        public bool HasDisplayNameIntent { get; set; }
        public string DisplayNameIntent { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        /// <summary>
        /// Port and TimeoutSeconds default to 0 when omitted.
        /// </summary>
        public int Port { get; set; }
        public WorkflowDesignerMcpMllpEncoding Encoding { get; set; } = WorkflowDesignerMcpMllpEncoding.Utf8;
        public WorkflowDesignerMcpMllpResponseMode ResponseMode { get; set; } = WorkflowDesignerMcpMllpResponseMode.Wait;
        public bool UseTls { get; set; }
        public bool KeepConnectionOpen { get; set; }
        public int TimeoutSeconds { get; set; }
        /// <summary>
        /// Null unless supplied, so a request without it carries only the full settings above.
        /// </summary>
        public WorkflowDesignerMcpMllpSenderSettingUpdate SinglePropertyUpdate { get; set; }
    }

    // Exactly one value/mode pair must be supplied for a legal single-property
    // update. Setting bags for multiple activities remain out of scope.
    public sealed class WorkflowDesignerMcpMllpSenderSettingUpdate
    {
        /// <summary>
        /// An omitted Property deserializes as the enum's zero value.
        /// </summary>
        public WorkflowDesignerMcpMllpSenderSettingProperty Property { get; set; }
        /// <summary>
        /// Every typed value has a default, so whichever one Property selects is never null.
        /// </summary>
        public string StringValue { get; set; } = string.Empty;
        public int IntegerValue { get; set; }
        public bool BooleanValue { get; set; }
        public WorkflowDesignerMcpMllpEncoding EncodingValue { get; set; } = WorkflowDesignerMcpMllpEncoding.Utf8;
        public WorkflowDesignerMcpMllpResponseMode ResponseModeValue { get; set; } = WorkflowDesignerMcpMllpResponseMode.Wait;
    }

    /// <summary>
    /// TargetType has no initializer, so an omitted value becomes the enum's zero member.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityTypeConversionInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpBuiltInActivityType TargetType { get; set; }
    }

    /// <summary>
    /// Attaches note text to the receiver activity named by reference.
    /// </summary>
    public sealed class WorkflowDesignerMcpDraftNoteInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ReceiverActivityOpaqueReference { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// Count defaults to 1, so a request without it asks for a single history step.
    /// </summary>
    public sealed class WorkflowDesignerMcpDraftHistoryInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public int Count { get; set; } = 1;
    }

    /// <summary>
    /// Numeric settings default to 0 and flags to false when the JSON omits them.
    /// </summary>
    public sealed class WorkflowDesignerMcpTimerReceiverConfigurationInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public int IntervalSeconds { get; set; }
        public bool StopAfterProcessing { get; set; }
        public int Iterations { get; set; }
        public bool FilterIfAnyActivityIsFiltered { get; set; }
    }

    /// <summary>
    /// RemotePort defaults to 0; MessageType defaults to Dicom, not the enum's zero value.
    /// </summary>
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
        public WorkflowDesignerMcpDicomMessageType MessageType { get; set; } = WorkflowDesignerMcpDicomMessageType.Dicom;
    }

    /// <summary>
    /// Points a database sender at a global variable, identified by both its reference and its
    /// fingerprint.
    /// </summary>
    public sealed class WorkflowDesignerMcpDatabaseSenderConnectionReferenceInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string GlobalVariableOpaqueReference { get; set; } = string.Empty;
        public string GlobalVariableFingerprint { get; set; } = string.Empty;
    }

    /// <summary>
    /// Links one field of the source activity to one field of the destination activity; all four
    /// references are needed.
    /// </summary>
    public sealed class WorkflowDesignerMcpMappingAddInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string SourceActivityOpaqueReference { get; set; } = string.Empty;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
        public string DestinationFieldOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Batch request: every item shares DestinationActivityOpaqueReference, and each item names its
    /// own source activity and field.
    /// </summary>
    public sealed class WorkflowDesignerMcpSetVariableFromFieldInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
        // One item creates one native SetVariable activity. A non-empty request
        // remains atomic: a single invalid inherited namespace prefix rejects
        // the whole batch.
        public WorkflowDesignerMcpSetVariableFromFieldItemInput[] Items { get; set; } = Array.Empty<WorkflowDesignerMcpSetVariableFromFieldItemInput>();
    }

    public sealed class WorkflowDesignerMcpSetVariableFromFieldItemInput
    {
        public string SourceActivityOpaqueReference { get; set; } = string.Empty;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Created per item, so each item has its own intent object, never a shared one.
        /// </summary>
        public WorkflowDesignerMcpVariableNameIntent VariableNameIntent { get; set; } = new WorkflowDesignerMcpVariableNameIntent();
    }

    /// <summary>
    /// Same flag-plus-string pattern as the display name intent: HasRequestedName separates "no
    /// name requested" from an empty RequestedName.
    /// </summary>
    public sealed class WorkflowDesignerMcpVariableNameIntent
    {
        public bool HasRequestedName { get; set; }
        public string RequestedName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds a field-presence check: the source field decides whether the destination activity is
    /// filtered.
    /// </summary>
    public sealed class WorkflowDesignerMcpFieldPresenceFilterAddInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string SourceActivityOpaqueReference { get; set; } = string.Empty;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Adds one criterion to the destination activity's filter. GroupConjunction and StartsNewGroup
    /// control how it joins existing criteria, and Preset defaults to the enum's zero member.
    /// </summary>
    public sealed class WorkflowDesignerMcpFilterAddInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string DestinationActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpFilterConjunction GroupConjunction { get; set; } = WorkflowDesignerMcpFilterConjunction.And;
        public bool StartsNewGroup { get; set; }
        public WorkflowDesignerMcpFilterPreset Preset { get; set; }
        public WorkflowDesignerMcpFilterCriterionInput Criterion { get; set; } = new WorkflowDesignerMcpFilterCriterionInput();
    }

    /// <summary>
    /// Holds one operator field for each criterion type; all three always carry a value, and Type
    /// says which applies.
    /// </summary>
    public sealed class WorkflowDesignerMcpFilterCriterionInput
    {
        public WorkflowDesignerMcpFilterCriterionType Type { get; set; } = WorkflowDesignerMcpFilterCriterionType.String;
        public WorkflowDesignerMcpFilterConjunction Conjunction { get; set; } = WorkflowDesignerMcpFilterConjunction.And;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        public bool Negated { get; set; }
        public WorkflowDesignerMcpStringFilterOperator StringOperator { get; set; } = WorkflowDesignerMcpStringFilterOperator.Empty;
        public bool CaseSensitive { get; set; }
        public WorkflowDesignerMcpDateFilterOperator DateOperator { get; set; } = WorkflowDesignerMcpDateFilterOperator.InvalidDate;
        public WorkflowDesignerMcpValidMessageFilterOperator ValidMessageOperator { get; set; } = WorkflowDesignerMcpValidMessageFilterOperator.Valid;
        /// <summary>
        /// Built fresh for each criterion, so Operand is non-null unless JSON sets it to null.
        /// </summary>
        public WorkflowDesignerMcpFilterOperand Operand { get; set; } = new WorkflowDesignerMcpFilterOperand();
    }

    /// <summary>
    /// Kind selects which of the four strings matters; unused ones stay empty.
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
    /// Removes one authoring item inside an activity, identified by its own reference and
    /// fingerprint on top of the activity reference.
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
    /// Result of preparing a change: ExpectedSessionVersion records the version it was prepared
    /// against, next to a reference, semantic code and digest.
    /// </summary>
    public sealed class WorkflowDesignerMcpPreparedMutation
    {
        public int SchemaVersion { get; set; } = 1;
        public long ExpectedSessionVersion { get; set; }
        public string PreparedOpaqueReference { get; set; } = string.Empty;
        public string PreparedSemanticCode { get; set; } = string.Empty;
        public string PreparedSemanticDigest { get; set; } = string.Empty;
    }

    /// <summary>
    /// Outcome of creating an activity. PreSessionVersion and PostSessionVersion record the session
    /// version before and after the change.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityCreateResult
    {
        public int SchemaVersion { get; set; } = 1;
        public long PreSessionVersion { get; set; }
        public long PostSessionVersion { get; set; }
        public WorkflowDesignerMcpActivityCreateType ActivityType { get; set; }
        public WorkflowDesignerMcpMessageType? InitialMessageType { get; set; }
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string AfterActivityOpaqueReference { get; set; } = string.Empty;
        // Present only when the apply operation re-projected its own audited
        // post-state while still exclusively locking the user version.
        public WorkflowDesignerMcpInspectionResult Continuation { get; set; }
        public string SemanticDiffCode { get; set; } = string.Empty;
        public string AuditStatusCode { get; set; } = string.Empty;
        /// <summary>
        /// Initialized so a result always carries a timing object, even when no timing was
        /// recorded.
        /// </summary>
        public WorkflowDesignerMcpOperationTimingDiagnostics Timing { get; set; } = new WorkflowDesignerMcpOperationTimingDiagnostics();
    }

    // Diagnostic timing wraps existing closed operation boundaries only. It is
    // not a semantic diff, audit event, apply receipt, or document hash input.
    // These fields never contain document text or per-document Stopwatch state;
    // round-trip values are elapsed in a service-owned Stopwatch.
    public sealed class WorkflowDesignerMcpOperationTimingDiagnostics
    {
        public string InvocationModeCode { get; set; } = string.Empty;
        public int OperationCount { get; set; }
        public int AtomicDocumentCommitCount { get; set; }
        public int PageBrokerRoundTripCount { get; set; }
        /// <summary>
        /// Milliseconds stored as int top out at 2,147,483,647, about 24.8 days, so any elapsed
        /// value converted into these fields must fit that range.
        /// </summary>
        public int PrepareRoundTripMilliseconds { get; set; }
        public int AuthorizedApplyRoundTripMilliseconds { get; set; }
        // Page-side combined transaction/store/audit boundary. No command work
        // is intentionally inferred in the service process.
        public int PageApplyStoreAuditMilliseconds { get; set; }
        /// <summary>
        /// Kept apart from PageApplyStoreAuditMilliseconds, so apply time inside and outside the
        /// page boundary is reported separately.
        /// </summary>
        public int ApplyRoundTripOutsidePageMilliseconds { get; set; }
        public int PostCommitRevealScheduledMilliseconds { get; set; }
        // Visible-model and dependent-view marshalling remains outside the
        // atomic commit and is intentionally not counted as store or audit.
        public bool PostCommitRevealIsPresentationOnly { get; set; }
    }

    /// <summary>
    /// Shared result for enable, move, delete, configure and similar changes; ChangeKind says
    /// which, and fields that do not apply keep their empty defaults.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityChangeResult
    {
        public int SchemaVersion { get; set; } = 1;
        public long PreSessionVersion { get; set; }
        public long PostSessionVersion { get; set; }
        public WorkflowDesignerMcpActivityChangeKind ChangeKind { get; set; }
        public string TargetActivityOpaqueReference { get; set; } = string.Empty;
        public string CurrentActivityOpaqueReference { get; set; } = string.Empty;
        public string CurrentItemOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Plural form for changes that yield several items, next to the single
        /// CurrentItemOpaqueReference; it defaults to an empty array.
        /// </summary>
        public string[] CurrentItemOpaqueReferences { get; set; } = Array.Empty<string>();
        public string AfterActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Needed because Enabled alone defaults to false and cannot show whether any enabled state
        /// was reported.
        /// </summary>
        public bool HasEnabledState { get; set; }
        public bool Enabled { get; set; }
        public string[] ConfigurationFieldCodes { get; set; } = Array.Empty<string>();
        // Present only when the apply operation re-projected its own audited
        // post-state while still exclusively locking the user version.
        public WorkflowDesignerMcpInspectionResult Continuation { get; set; }
        public string SemanticDiffCode { get; set; } = string.Empty;
        public string AuditStatusCode { get; set; } = string.Empty;
        public WorkflowDesignerMcpOperationTimingDiagnostics Timing { get; set; } = new WorkflowDesignerMcpOperationTimingDiagnostics();
    }

    /// <summary>
    /// Status of an assistant turn. RequiresFreshInspection tells the caller whether a new
    /// inspection is needed after it.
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
        // One final audited projection captured with the outcome. Complete
        // reconstruction outcomes carry the source-workflow comparison cues the
        // model needs to remain engaged. Partial success/undo outcomes omit it:
        // undo can walk back to empty, so the capture would be misread.
        [Description("Final inspection captured before completion. Compare WorkflowName, activities, code and template slots to the requested source. Report every TemplateSlots[].UnresolvedBindings occurrence; completing a turn does not mean the workflow is fully reconstructed.")]
        public WorkflowDesignerMcpInspectionResult ReconstructionInspection { get; set; }
        // Accepted source-root shapes completed with empty native templates.
        // The model must reconcile those templates and re-inspect before any
        // later native configuration or mapping cites this turn.
        public bool RequiresBindingReconciliation { get; set; }
    }

    /// <summary>
    /// Wraps the change outcome and an inspection together; both start as new instances, so neither
    /// is null by default.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityTypeConversionResult
    {
        public int SchemaVersion { get; set; } = 1;
        public WorkflowDesignerMcpActivityChangeResult Change { get; set; } = new WorkflowDesignerMcpActivityChangeResult();
        public WorkflowDesignerMcpInspectionResult Inspection { get; set; } = new WorkflowDesignerMcpInspectionResult();
    }

    /// <summary>
    /// Undo/redo outcome. Both RequestedCount and AppliedCount are returned, so a caller can see
    /// how many of the requested steps took effect.
    /// </summary>
    public sealed class WorkflowDesignerMcpDraftHistoryResult
    {
        public int SchemaVersion { get; set; } = 1;
        public long PreSessionVersion { get; set; }
        public long PostSessionVersion { get; set; }
        public WorkflowDesignerMcpDraftHistoryAction Action { get; set; }
        /// <summary>
        /// Defaults to 1 to match the input's Count default, while AppliedCount starts at 0.
        /// </summary>
        public int RequestedCount { get; set; } = 1;
        public int AppliedCount { get; set; }
        /// <summary>
        /// CanUndo and CanRedo default to false, so a result built without setting them reports no
        /// history available.
        /// </summary>
        public bool CanUndo { get; set; }
        public bool CanRedo { get; set; }
        public string StatusCode { get; set; } = string.Empty;
    }
}
