/*
 * Defines the plain data shapes a workflow designer page and its host exchange: poll, completion
 * and revoke messages for a page channel, audit authorization tickets and receipts, trace requests
 * and results, and read-only summaries of capabilities, page status, activities, mappings,
 * templates and variables. The types carry no logic, so nothing here validates a value or checks
 * that fields agree. A poll response can carry a channel request, and that request can carry an
 * audit ticket. The same ticket type also sits in the audit outcome and reconcile requests, and
 * one proof type appears in both receipt responses. Page-channel types default SchemaVersion to
 * 33, while the read-only results take their defaults from the static contract constants.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Bundles correlation ids, a Kind and a Disposition with one optional input property per kind
    /// of operation. Nothing in the class links Kind to the input that is filled in, so a reader
    /// should read the input that matches Kind and treat the others as possibly null.
    /// </summary>
    public sealed class WorkflowDesignerMcpPageChannelRequest
    {
        public WorkflowDesignerMcpLoadedWorkflowCommand LoadedWorkflowCommand { get; set; }

        public bool RequestMessageDataSharing { get; set; }

        public bool AllowMessageDataSharing { get; set; }

        public bool AllowLogDataSharingForSession { get; set; }

        /// <summary>
        /// Sequence is a plain long that defaults to 0. This class does not enforce any ordering or
        /// uniqueness.
        /// </summary>
        public long Sequence { get; set; }

        /// <summary>
        /// On a fresh instance the Guid ids are Guid.Empty, so an id that was never assigned looks
        /// the same as one sent as all zeros. The same id names recur across the request types
        /// below, which lets a reader match a reply to the request it answers.
        /// </summary>
        public Guid RequestId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid TurnId { get; set; }

        public WorkflowDesignerMcpPageRequestKind Kind { get; set; }

        public WorkflowDesignerMcpPageTurnDisposition Disposition { get; set; }

        /// <summary>
        /// Holds null unless assigned; the same ticket type is also embedded in the audit outcome
        /// and reconcile requests.
        /// </summary>
        public WorkflowDesignerMcpAuditAuthorizationTicket AuditAuthorization { get; set; }

        public WorkflowDesignerMcpActivityCreateInput ActivityCreateInput { get; set; }

        public WorkflowDesignerMcpActivityEnabledInput ActivityEnabledInput { get; set; }

        public WorkflowDesignerMcpActivityMoveAfterInput ActivityMoveAfterInput { get; set; }

        public WorkflowDesignerMcpActivityDeleteInput ActivityDeleteInput { get; set; }

        public WorkflowDesignerMcpActivityMessageTypeInput ActivityMessageTypeInput { get; set; }

        public WorkflowDesignerMcpMllpSenderConfigurationInput MllpSenderConfigurationInput { get; set; }

        public WorkflowDesignerMcpTimerReceiverConfigurationInput TimerReceiverConfigurationInput { get; set; }

        public WorkflowDesignerMcpDicomSenderConfigurationInput DicomSenderConfigurationInput { get; set; }

        public WorkflowDesignerMcpMappingAddInput MappingAddInput { get; set; }

        public WorkflowDesignerMcpSetVariableFromFieldInput SetVariableFromFieldInput { get; set; }

        public WorkflowDesignerMcpFieldPresenceFilterAddInput FieldPresenceFilterAddInput { get; set; }

        public WorkflowDesignerMcpFilterAddInput FilterAddInput { get; set; }

        public WorkflowDesignerMcpAuthoringItemDeleteInput AuthoringItemDeleteInput { get; set; }

        public WorkflowDesignerMcpDatabaseSenderConnectionReferenceInput DatabaseSenderConnectionReferenceInput { get; set; }

        public WorkflowDesignerMcpTracePageInput TraceInput { get; set; }

        public WorkflowDesignerMcpPrepareForSaveInput PrepareForSaveInput { get; set; }

        public WorkflowDesignerMcpTemplateEditBatchInput TemplateEditInput { get; set; }

        public WorkflowDesignerMcpNamedTemplateInput NamedTemplateInput { get; set; }

        public WorkflowDesignerMcpTransformerInput TransformerInput { get; set; }

        public WorkflowDesignerMcpFilterManagementInput FilterManagementInput { get; set; }

        public WorkflowDesignerMcpTemplateFieldBindingInput TemplateFieldBindingInput { get; set; }

        /// <summary>
        /// This array has no initializer, so it stays null until assigned, unlike the result arrays
        /// later in the file. It sits beside the single TemplateFieldBindingInput, and nothing here
        /// says which of the two a reader should use.
        /// </summary>
        public WorkflowDesignerMcpTemplateFieldBindingInput[] TemplateFieldBindingInputs { get; set; }

        public WorkflowDesignerMcpTemplateVariableFormatterChangeInput TemplateVariableFormatterChangeInput { get; set; }

        public WorkflowDesignerMcpFormatterChangeInput FormatterChangeInput { get; set; }

        public WorkflowDesignerMcpActivityTypeConversionInput ActivityTypeConversionInput { get; set; }

        public WorkflowDesignerMcpDraftNoteInput DraftNoteInput { get; set; }

        public WorkflowDesignerMcpDraftHistoryInput DraftHistoryInput { get; set; }

        /// <summary>
        /// Every page-channel type in this file starts SchemaVersion at 33, a separate number from
        /// the read-only contract's SchemaVersion constant.
        /// </summary>
        public int SchemaVersion { get; set; } = 33;

        /// <summary>
        /// Starts as an empty string, so a new instance reports "" rather than null when no
        /// reference was set.
        /// </summary>
        public string PreparedOpaqueReference { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs an authorization event id with its digest and a prepared semantic code with its
    /// digest, plus the session version it was issued against. ExpectedSessionVersion defaults to
    /// 0.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuditAuthorizationTicket
    {
        public long ExpectedSessionVersion { get; set; }

        public int SchemaVersion { get; set; } = 33;

        public string AuthorizationEventId { get; set; } = string.Empty;

        public string AuthorizationEventDigest { get; set; } = string.Empty;

        public string PreparedSemanticCode { get; set; } = string.Empty;

        public string PreparedSemanticDigest { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has exactly the same properties as the reconcile request below, but the two share no base
    /// type, so a field added to one must be added to the other by hand.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuditOutcomeRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid TurnId { get; set; }

        public Guid RequestId { get; set; }

        public WorkflowDesignerMcpAuditAuthorizationTicket Authorization { get; set; }

        public WorkflowDesignerMcpBrowserAuditOutcome Outcome { get; set; }

        /// <summary>
        /// PreSessionVersion and PostSessionVersion both default to 0, so a reader cannot tell an
        /// unset pair from a real zero-to-zero transition.
        /// </summary>
        public long PreSessionVersion { get; set; }

        public long PostSessionVersion { get; set; }

        public int SchemaVersion { get; set; } = 33;

        public string SemanticDiffDigest { get; set; } = string.Empty;
    }

    /// <summary>
    /// Mirrors the outcome request field for field; the two differ only in their type name.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuditReceiptReconcileRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid TurnId { get; set; }

        public Guid RequestId { get; set; }

        public WorkflowDesignerMcpAuditAuthorizationTicket Authorization { get; set; }

        public WorkflowDesignerMcpBrowserAuditOutcome Outcome { get; set; }

        public long PreSessionVersion { get; set; }

        public long PostSessionVersion { get; set; }

        public int SchemaVersion { get; set; } = 33;

        public string SemanticDiffDigest { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serves as the proof object in both receipt responses. It links an authorization event id to
    /// a result event id, that result event's digest and a receipt id.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuditReceiptProof
    {
        /// <summary>
        /// Defaults to default(DateTimeOffset) when never set, not to the current time.
        /// </summary>
        public DateTimeOffset RecordedAtUtc { get; set; }

        public int SchemaVersion { get; set; } = 33;

        public string AuthorizationEventId { get; set; } = string.Empty;

        public string ResultEventId { get; set; } = string.Empty;

        public string ResultEventDigest { get; set; } = string.Empty;

        public string ReceiptId { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpAuditReceiptResponse
    {
        public WorkflowDesignerMcpAuditReceiptProof Proof { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Adds an Available flag to the receipt shape. Proof stays null unless assigned, so a reader
    /// should check Available or test Proof for null before using it.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuditReceiptReconcileResponse
    {
        public bool Available { get; set; }

        public WorkflowDesignerMcpAuditReceiptProof Proof { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Identifies the grant, page instance and browser session being polled. RefreshEligibility
    /// defaults to false.
    /// </summary>
    public sealed class WorkflowDesignerMcpPagePollRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public bool RefreshEligibility { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Request stays null unless assigned. Status and Code describe the poll result, and
    /// GrantExpiresAtUtc reports the grant's expiry alongside it.
    /// </summary>
    public sealed class WorkflowDesignerMcpPagePollResponse
    {
        public WorkflowDesignerMcpPagePollStatus Status { get; set; }

        public string Code { get; set; } = string.Empty;

        public WorkflowDesignerMcpPageChannelRequest Request { get; set; }

        public DateTimeOffset GrantExpiresAtUtc { get; set; }

        public WorkflowDesignerMcpClientTransportSnapshot ClientTransport { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Carries the result of one channel request. It has one property per result shape, and
    /// ResultKind and Status describe which applies. The four failure-detail strings (Code,
    /// RedactedMessage, BlockingLocation, RecommendedAction) start empty rather than null.
    /// </summary>
    public sealed class WorkflowDesignerMcpPageCompletionRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid RequestId { get; set; }

        public Guid TurnId { get; set; }

        public WorkflowDesignerMcpPageCompletionStatus Status { get; set; }

        /// <summary>
        /// Reports a session version with the completion. It defaults to 0 when unset.
        /// </summary>
        public long SessionVersion { get; set; }

        public WorkflowDesignerMcpReadResultKind ResultKind { get; set; }

        public WorkflowDesignerMcpPageStatusResult PageStatus { get; set; }

        public WorkflowDesignerMcpInspectionResult Inspection { get; set; }

        public WorkflowDesignerMcpValidationResult Validation { get; set; }

        public WorkflowDesignerMcpGlobalVariableCatalogResult GlobalVariableCatalog { get; set; }

        public WorkflowDesignerMcpPreparedMutation PreparedMutation { get; set; }

        public WorkflowDesignerMcpActivityCreateResult ActivityCreateResult { get; set; }

        public WorkflowDesignerMcpActivityChangeResult ActivityChangeResult { get; set; }

        public WorkflowDesignerMcpTraceResult TraceResult { get; set; }

        public WorkflowDesignerMcpPrepareForSaveResult PrepareForSaveResult { get; set; }

        public WorkflowDesignerMcpDraftHistoryResult DraftHistoryResult { get; set; }

        public string Code { get; set; } = string.Empty;

        public string RedactedMessage { get; set; } = string.Empty;

        public string BlockingLocation { get; set; } = string.Empty;

        public string RecommendedAction { get; set; } = string.Empty;

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Identifies a trace sample by SampleDigest together with the usual grant, page, session, turn
    /// and request ids.
    /// </summary>
    public sealed class WorkflowDesignerMcpTraceSampleAcceptedRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid TurnId { get; set; }

        public Guid RequestId { get; set; }

        public string SampleDigest { get; set; } = string.Empty;

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Accepted and CancellationRequested are separate flags, and both are false on a new instance,
    /// so one response can accept a sample and also ask for cancellation.
    /// </summary>
    public sealed class WorkflowDesignerMcpTraceSampleAcceptedResponse
    {
        public bool Accepted { get; set; }

        public bool CancellationRequested { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Wraps a safe-code trace request in the same correlation envelope the other page requests
    /// use. Trace is null unless assigned.
    /// </summary>
    public sealed class WorkflowDesignerMcpSafeCodeTracePageRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid TurnId { get; set; }

        public Guid RequestId { get; set; }

        public WorkflowDesignerMcpSafeCodeTraceRequest Trace { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    public sealed class WorkflowDesignerMcpSafeCodeTracePageResponse
    {
        public WorkflowDesignerMcpSafeCodeTraceResult Result { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Carries trace input two ways: raw InputText or an InputTemplateId, with InputOrigin
    /// alongside them. WorkflowPatternJson holds JSON as an unparsed string, and every string here
    /// starts empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpNativeTracePageRequest
    {
        public WorkflowDesignerMcpTraceInputOrigin InputOrigin { get; set; }

        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid TurnId { get; set; }

        public Guid RequestId { get; set; }

        /// <summary>
        /// Records the session version the trace request was made for. It is 0 when not supplied.
        /// </summary>
        public long SessionVersion { get; set; }

        public string InputText { get; set; } = string.Empty;

        public string InputTemplateId { get; set; } = string.Empty;

        public int SchemaVersion { get; set; } = 33;

        public string WorkflowPatternJson { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpNativeTracePageResponse
    {
        public WorkflowDesignerMcpNativeTraceResult Result { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Both arrays start as Array.Empty, so a new result can be looped over without a null check.
    /// RestrictedCodeDiagnostic sits beside the coded Diagnostics list.
    /// </summary>
    public sealed class WorkflowDesignerMcpNativeTraceResult
    {
        public long SessionVersion { get; set; }

        public WorkflowDesignerMcpDryRunSampleKind SampleKind { get; set; }

        public WorkflowDesignerMcpTraceStatus Status { get; set; }

        public string RestrictedCodeDiagnostic { get; set; } = string.Empty;

        public WorkflowDesignerMcpTraceDiagnosticCode[] Diagnostics { get; set; } = Array.Empty<WorkflowDesignerMcpTraceDiagnosticCode>();

        public WorkflowDesignerMcpNativeTraceActivityResult[] Activities { get; set; } = Array.Empty<WorkflowDesignerMcpNativeTraceActivityResult>();
    }

    /// <summary>
    /// Ties one activity's trace result to a SettingId Guid rather than to an opaque string
    /// reference.
    /// </summary>
    public sealed class WorkflowDesignerMcpNativeTraceActivityResult
    {
        public Guid SettingId { get; set; }

        public WorkflowDesignerMcpTraceActivityResult Result { get; set; }
    }

    /// <summary>
    /// Uses the same five-id correlation set as the trace sample request, with no payload of its
    /// own.
    /// </summary>
    public sealed class WorkflowDesignerMcpTraceCancellationWatchRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public Guid TurnId { get; set; }

        public Guid RequestId { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    public sealed class WorkflowDesignerMcpTraceCancellationWatchResponse
    {
        public WorkflowDesignerMcpTraceCancellationStatus Status { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// RetryAfterMilliseconds is an int that defaults to 0. Accepted and IsTerminal are separate
    /// flags, both false on a new instance.
    /// </summary>
    public sealed class WorkflowDesignerMcpPageCompletionResponse
    {
        public bool Accepted { get; set; }

        public bool IsTerminal { get; set; }

        public int RetryAfterMilliseconds { get; set; }

        public DateTimeOffset GrantExpiresAtUtc { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Stage names how far the page retirement should go. The response reports Revoked and
    /// IntakeStopped as two separate flags.
    /// </summary>
    public sealed class WorkflowDesignerMcpPageRevokeRequest
    {
        public Guid GrantId { get; set; }

        public Guid PageInstanceId { get; set; }

        public Guid BrowserSessionId { get; set; }

        public WorkflowDesignerMcpPageRetirementStage Stage { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    public sealed class WorkflowDesignerMcpPageRevokeResponse
    {
        public bool Revoked { get; set; }

        public bool IntakeStopped { get; set; }

        public int SchemaVersion { get; set; } = 33;
    }

    /// <summary>
    /// Holds version numbers and built-in names shared by the read-only result types. Because these
    /// are C# const fields, referencing assemblies compile the values in, so changing one requires
    /// recompiling those consumers too.
    /// </summary>
    public static class WorkflowDesignerMcpReadOnlyContract
    {
        public const int SchemaVersion = 2;
        public const int CapabilityCatalogVersion = 43;
        public const int GlobalVariableCatalogVersion = 3;

        /// <summary>
        /// Array.AsReadOnly wraps a fresh seven-entry array in a read-only list once, when the
        /// static property is initialized. Callers can read the names but not replace or reorder
        /// them. Entries such as "Counter(1)" are stored exactly as written, parentheses included.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> BuiltInWorkflowVariableNames { get; } =
            Array.AsReadOnly(
                new string[]
                {
                    "Counter(1)",
                    "SetID",
                    "MessageID",
                    "CurrentDateTime",
                    "ReceivedDate",
                    "WorkflowError",
                    "WorkflowInstanceID"
                });
    }

    /// <summary>
    /// SchemaVersion comes from the read-only contract constant (2) instead of the page-channel 33.
    /// LoopbackUrl and StatusCode start empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpServiceStatusResult
    {
        public WorkflowDesignerMcpServiceState State { get; set; }

        public int Port { get; set; }

        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;

        public string LoopbackUrl { get; set; } = string.Empty;

        public string StatusCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Describes one tool: a name and description, input and output contract strings, and whether
    /// it is read-only and needs a page grant.
    /// </summary>
    public sealed class WorkflowDesignerMcpCapabilityDescriptor
    {
        public bool RequiresPageGrant { get; set; }

        public bool IsReadOnly { get; set; }

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string InputContract { get; set; } = string.Empty;

        public string OutputContract { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reports which feature groups are available as separate booleans. CatalogVersion defaults
    /// from the contract constant, and Tools and AuthoringGuidance start as empty arrays, not null.
    /// </summary>
    public sealed class WorkflowDesignerMcpCapabilitiesResult
    {
        public bool SupportsOnlyOpenDesignerPages { get; set; }

        public bool RequiresExplicitPageGrant { get; set; }

        public bool AuthoringAvailable { get; set; }

        public bool TraceAvailable { get; set; }

        public bool PrepareForSaveAvailable { get; set; }

        public bool SaveAvailable { get; set; }

        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;

        public int CatalogVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.CapabilityCatalogVersion;

        public string ProductScope { get; set; } = string.Empty;

        public string Topology { get; set; } = string.Empty;

        /// <summary>
        /// The System.ComponentModel Description attribute attaches text that reflection-based
        /// readers can see. It does not change the property's value or default.
        /// </summary>
        [Description("Source-verified cross-cutting authoring guidance for workflow execution order, binding availability, template roles, and disabled activities.")]
        public string[] AuthoringGuidance { get; set; } = Array.Empty<string>();

        public WorkflowDesignerMcpCapabilityDescriptor[] Tools { get; set; } = Array.Empty<WorkflowDesignerMcpCapabilityDescriptor>();
    }

    /// <summary>
    /// Snapshot of one page's state. SchemaVersion again defaults from the read-only contract, not
    /// the channel value 33.
    /// </summary>
    public sealed class WorkflowDesignerMcpPageStatusResult
    {
        public bool AllowMessageDataSharing { get; set; }

        public long SessionVersion { get; set; }

        public DateTimeOffset GrantExpiresAtUtc { get; set; }

        public WorkflowDesignerMcpPageEligibilityState EligibilityState { get; set; }

        public bool IsControlEnabled { get; set; }

        public WorkflowDesignerMcpAiTurnState AiTurnState { get; set; }

        public bool IsAiEditLockHeld { get; set; }

        public bool IsDirty { get; set; }

        public WorkflowDesignerMcpDraftDurabilityState DraftDurabilityState { get; set; }

        public WorkflowDesignerMcpDraftRecoveryState DraftRecoveryState { get; set; }

        public bool HasPendingDraftWrite { get; set; }

        public bool RequiresFreshInspection { get; set; }

        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;

        public string StatusCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Places an activity in an outline through OutlineDepth and ParentOpaqueReference. On a new
    /// instance the parent reference is an empty string and both arrays are empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivitySummary
    {
        public int OutlineDepth { get; set; }

        public bool IsSelected { get; set; }

        public bool IsEnabled { get; set; }

        public string OpaqueReference { get; set; } = string.Empty;

        public string ParentOpaqueReference { get; set; } = string.Empty;

        public string ActivityType { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public WorkflowDesignerMcpMessageTypePreflight[] MessageTypePreflights { get; set; } = Array.Empty<WorkflowDesignerMcpMessageTypePreflight>();

        public string[] ConfigurationFieldCodes { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Reports whether one message type is allowed for an activity. When it is not, Code,
    /// BlockingLocation and RecommendedAction hold the details; each starts empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpMessageTypePreflight
    {
        public WorkflowDesignerMcpMessageType MessageType { get; set; }

        public bool Allowed { get; set; }

        public string Code { get; set; } = string.Empty;

        public string BlockingLocation { get; set; } = string.Empty;

        public string RecommendedAction { get; set; } = string.Empty;
    }

    /// <summary>
    /// Host is paired with HostDisclosureState, so a reader should check that state before relying
    /// on the Host text. Port and TimeoutSeconds default to 0.
    /// </summary>
    public sealed class WorkflowDesignerMcpMllpSenderSettingsSummary
    {
        public string ActivityOpaqueReference { get; set; } = string.Empty;

        public string DisplayNameIntent { get; set; } = string.Empty;

        public bool HasCustomDisplayNameIntent { get; set; }

        public WorkflowDesignerMcpSettingDisclosureState HostDisclosureState { get; set; }

        public string Host { get; set; } = string.Empty;

        public int Port { get; set; }

        public bool UseTls { get; set; }

        public bool KeepConnectionOpen { get; set; }

        public int TimeoutSeconds { get; set; }

        public WorkflowDesignerMcpMllpEncoding Encoding { get; set; }

        public WorkflowDesignerMcpMllpResponseMode ResponseMode { get; set; }

        public bool IsCanonicalForTypedUpdates { get; set; }
    }

    /// <summary>
    /// Identifies a mapping field by an opaque reference plus its owning activity's reference, with
    /// CanonicalPath for the path and DisplayLabel for display.
    /// </summary>
    public sealed class WorkflowDesignerMcpMappingFieldSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;

        public string ActivityOpaqueReference { get; set; } = string.Empty;

        public string CanonicalPath { get; set; } = string.Empty;

        public string DisplayLabel { get; set; } = string.Empty;

        public WorkflowDesignerMcpMappingFieldUsage Usage { get; set; }

        public string MessageFormat { get; set; } = string.Empty;

        public WorkflowDesignerMcpMappingMessageRole MessageRole { get; set; }

        [Description("True for an entire received, sent, or response message. Use its opaque reference with SourceField and WholeTemplate to bind an activity input without requiring a sample or creating a variable.")]
        public bool IsWholeMessage { get; set; }
    }

    public sealed class WorkflowDesignerMcpDataTableSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;

        public string DisplayLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// Pairs an OpaqueReference with a Fingerprint, a pattern repeated by the template and variable
    /// summaries below. CanDelete defaults to false.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuthoringItemSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;

        public string Fingerprint { get; set; } = string.Empty;

        public WorkflowDesignerMcpAuthoringItemKind Kind { get; set; }

        public string ActivityOpaqueReference { get; set; } = string.Empty;

        public string DisplayLabel { get; set; } = string.Empty;

        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// Links a template variable expression to a workflow variable through that variable's
    /// reference and fingerprint. FormatterFamilies starts as an empty array.
    /// </summary>
    public sealed class WorkflowDesignerMcpTemplateVariableExpressionSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;

        public string Fingerprint { get; set; } = string.Empty;

        public string WorkflowVariableOpaqueReference { get; set; } = string.Empty;

        public string WorkflowVariableFingerprint { get; set; } = string.Empty;

        public WorkflowDesignerMcpTemplateVariableFormatterFamily[] FormatterFamilies { get; set; } = Array.Empty<WorkflowDesignerMcpTemplateVariableFormatterFamily>();

        public bool HasFormatter { get; set; }

        public bool CanChangeFormatter { get; set; }
    }

    /// <summary>
    /// Describes one template slot. The nested arrays of unresolved bindings, variable expressions
    /// and available samples each start as empty arrays.
    /// </summary>
    public sealed class WorkflowDesignerMcpTemplateSlotSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;

        public string Fingerprint { get; set; } = string.Empty;

        public string ActivityOpaqueReference { get; set; } = string.Empty;

        public WorkflowDesignerMcpTemplateSlotKind Slot { get; set; }

        public string DisplayLabel { get; set; } = string.Empty;

        public WorkflowDesignerMcpTemplateFormat Format { get; set; }

        /// <summary>
        /// Utf8ByteCount is an int and defaults to 0.
        /// </summary>
        public int Utf8ByteCount { get; set; }

        /// <summary>
        /// Unlike every other enum property in this file, DisclosureState has an initializer: it
        /// starts as ContentDisclosed, not as the enum's zero value.
        /// </summary>
        public WorkflowDesignerMcpTemplateDisclosureState DisclosureState { get; set; } = WorkflowDesignerMcpTemplateDisclosureState.ContentDisclosed;

        public string DisclosedContent { get; set; } = string.Empty;

        public WorkflowDesignerMcpUnresolvedTemplateBinding[] UnresolvedBindings { get; set; } = Array.Empty<WorkflowDesignerMcpUnresolvedTemplateBinding>();

        public WorkflowDesignerMcpTemplateVariableExpressionSummary[] VariableExpressions { get; set; } = Array.Empty<WorkflowDesignerMcpTemplateVariableExpressionSummary>();

        public WorkflowDesignerMcpSampleMessageSummary[] AvailableSamples { get; set; } = Array.Empty<WorkflowDesignerMcpSampleMessageSummary>();
    }

    /// <summary>
    /// Locates an unresolved expression by start and length. For example, StartOffset 10 with
    /// Length 4 covers positions 10 through 13; the unit of those positions is not fixed here.
    /// </summary>
    public sealed class WorkflowDesignerMcpUnresolvedTemplateBinding
    {
        public int StartOffset { get; set; }

        public int Length { get; set; }

        public string Expression { get; set; } = string.Empty;

        public string Code { get; set; } = string.Empty;

        public string RecommendedAction { get; set; } = string.Empty;
    }

    /// <summary>
    /// Names a sample by Reference and Fingerprint. IsEmpty is a separate flag, so a sample can be
    /// listed even when it has no content.
    /// </summary>
    public sealed class WorkflowDesignerMcpSampleMessageSummary
    {
        public string Reference { get; set; } = string.Empty;

        public string Fingerprint { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public WorkflowDesignerMcpTemplateFormat Format { get; set; }

        public bool IsEmpty { get; set; }
    }

    /// <summary>
    /// Identifies a workflow variable by reference, fingerprint and canonical name, plus the opaque
    /// reference of the activity that defines it.
    /// </summary>
    public sealed class WorkflowDesignerMcpWorkflowVariableSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;

        public string Fingerprint { get; set; } = string.Empty;

        public string CanonicalName { get; set; } = string.Empty;

        public string DefiningActivityOpaqueReference { get; set; } = string.Empty;
    }
}
