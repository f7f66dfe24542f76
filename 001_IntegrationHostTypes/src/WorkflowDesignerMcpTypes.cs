/*
 * Defines the request and response shapes for a workflow designer tool surface: inspection
 * receipts, per-activity configuration summaries with field constraints, field update inputs,
 * activity create inputs and alert settings. Read results hand out opaque references paired with
 * fingerprints. Write inputs carry such reference and fingerprint pairs back together with a new
 * value. Most string and array properties start as empty strings or empty arrays rather than null,
 * so a default-constructed object can be read without null checks. The alert settings type is the
 * one place with behaviour: it copies settings out of the host Alert type and writes them onto a
 * clone of an existing Alert.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// A plain name and value pair; unlike most types here, both strings have no initializer and
    /// start null.
    /// </summary>
    public sealed class WorkflowDesignerExtensionUiValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Every value slot exists at once and nothing in this class ties them to Kind, so setting one
    /// slot leaves the others at their defaults and a consumer chooses which to read.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityConfigurationValue
    {
        public WorkflowDesignerMcpActivityConfigurationValueKind Kind { get; set; }
        public long IntegerValue { get; set; }
        public bool BooleanValue { get; set; }
        public WorkflowDesignerMcpActivityConfigurationEnumCode EnumCode { get; set; }

        [System.ComponentModel.Description("Exact bounded text. FileHeader is limited to 4096 UTF-8 bytes with no control characters. Use HeaderBindings to insert newly inspected workflow variables or message fields; existing header expressions may be retained unchanged. Code and TraceCode accept up to 16384 UTF-8 bytes including line breaks and tabs. Code edits derive VariableNames and revoke runtime-source Trace permission; TraceCode preserves production Code and VariableNames. WorkflowName on the receiver renames the workflow through the native name command. Editing never grants execution permission.")]
        public string TextValue { get; set; } = string.Empty;

        [System.ComponentModel.Description("FileHeader only: up to 64 nonoverlapping replacements in TextValue, using zero-based UTF-16 Start and Length. A zero Length inserts at that position. Each replacement uses exactly one inspected source-field reference or workflow-variable reference and fingerprint. The page generates the native expression; raw new placeholders and native source identities are not accepted.")]
        public WorkflowDesignerMcpFileHeaderBinding[] HeaderBindings { get; set; } = Array.Empty<WorkflowDesignerMcpFileHeaderBinding>();

        /// <summary>
        /// Has no initializer, so it is null unless set, while TextValue and HeaderBindings start
        /// empty.
        /// </summary>
        public WorkflowDesignerMcpActivityCollectionMutation CollectionMutation { get; set; }
    }
    /// <summary>
    /// A default binding has Start 0 and Length 0, which under the HeaderBindings rule is an
    /// insertion at the very start of the text. All three reference strings start empty, and
    /// Formatter starts at its enum's zero value.
    /// </summary>
    public sealed class WorkflowDesignerMcpFileHeaderBinding { public int Start { get; set; } public int Length { get; set; } public string SourceFieldOpaqueReference { get; set; } = string.Empty; public string WorkflowVariableOpaqueReference { get; set; } = string.Empty; public string WorkflowVariableFingerprint { get; set; } = string.Empty; public WorkflowDesignerMcpTemplateVariableFormatter Formatter { get; set; } }
    /// <summary>
    /// Describes one change to a collection-valued field, with the target named by a reference and
    /// fingerprint pair. Every string starts empty, so an unset field reads as empty text rather
    /// than null.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityCollectionMutation
    {
        public WorkflowDesignerMcpActivityCollectionMutationAction Action { get; set; }
        public string Name { get; set; } = string.Empty;
        public string NewName { get; set; } = string.Empty;
        public string LiteralValue { get; set; } = string.Empty;
        public string SourceFieldOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so an omitted value stays distinguishable from an explicit false.
        /// </summary>
        public bool? Initialize { get; set; }
        public WorkflowDesignerMcpTemplateVariableFormatter Formatter { get; set; }
        public string TargetOpaqueReference { get; set; } = string.Empty;
        public string TargetFingerprint { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpActivityConfigurationFieldConstraints
    {
        /// <summary>
        /// The minimum and maximum both default to 0, so a reader checks this flag before treating
        /// them as a real range.
        /// </summary>
        public bool HasIntegerRange { get; set; }
        public long MinimumIntegerValue { get; set; }
        public long MaximumIntegerValue { get; set; }
        [System.ComponentModel.Description("True when the field accepts literal text only, never caller-authored workflow placeholders.")] public bool LiteralTextOnly { get; set; }
        [System.ComponentModel.Description("True when the inspected text field has a field-specific UTF-8 byte limit.")] public bool HasTextUtf8ByteLimit { get; set; }
        [System.ComponentModel.Description("Maximum UTF-8 bytes accepted when HasTextUtf8ByteLimit is true.")] public int MaximumTextUtf8Bytes { get; set; }
        /// <summary>
        /// Both allow-lists start empty rather than null, so a consumer can enumerate them without
        /// a null check.
        /// </summary>
        public WorkflowDesignerMcpActivityConfigurationEnumCode[] AllowedEnumCodes { get; set; } = Array.Empty<WorkflowDesignerMcpActivityConfigurationEnumCode>();
        public string[] AllowedTextValues { get; set; } = Array.Empty<string>();
        public WorkflowDesignerMcpCustomParameterEditorKind CustomParameterEditor { get; set; }
    }

    /// <summary>
    /// Describes one field as inspected. OpaqueReference and Fingerprint identify it, and
    /// CurrentValue and Constraints are non-null by default.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityConfigurationFieldSummary
    {
        public WorkflowDesignerMcpActivityConfigurationFieldSemantic Semantic { get; set; }
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        [System.ComponentModel.Description("Bounded, source-verified guidance for this exact field and its related native settings.")] public string AuthoringGuidance { get; set; } = string.Empty;
        public WorkflowDesignerMcpActivityConfigurationValueKind ValueKind { get; set; }
        public WorkflowDesignerMcpActivityConfigurationDisclosureState DisclosureState { get; set; }
        public WorkflowDesignerMcpActivityConfigurationEditabilityState EditabilityState { get; set; }
        public WorkflowDesignerMcpActivityConfigurationFieldConstraints Constraints { get; set; } = new WorkflowDesignerMcpActivityConfigurationFieldConstraints();
        public WorkflowDesignerMcpActivityConfigurationValue CurrentValue { get; set; } = new WorkflowDesignerMcpActivityConfigurationValue();
        /// <summary>
        /// Holds at most the targets that were returned; CollectionTargetsTruncated marks that more
        /// existed than are listed.
        /// </summary>
        public WorkflowDesignerMcpActivityCollectionTargetSummary[] CollectionTargets { get; set; } = Array.Empty<WorkflowDesignerMcpActivityCollectionTargetSummary>();
        public bool CollectionTargetsTruncated { get; set; }
    }

    public sealed class WorkflowDesignerMcpActivityConfigurationSummary
    {
        /// <summary>
        /// Groups the field summaries of one activity. FieldsTruncated plays the same role for
        /// Fields that CollectionTargetsTruncated plays for targets.
        /// </summary>
        public WorkflowDesignerMcpActivityConfigurationFamily Family { get; set; }
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpActivityConfigurationFieldSummary[] Fields { get; set; } = Array.Empty<WorkflowDesignerMcpActivityConfigurationFieldSummary>();
        public bool FieldsTruncated { get; set; }
    }

    /// <summary>
    /// Names the inspection, the activity and the field by reference, with fingerprints, alongside
    /// the value to write. SchemaVersion defaults to 1, and NewValue starts as an empty value
    /// object rather than null.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityConfigurationFieldUpdateInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string FieldOpaqueReference { get; set; } = string.Empty;
        public string FieldFingerprint { get; set; } = string.Empty;
        public WorkflowDesignerMcpActivityConfigurationFieldSemantic FieldSemantic { get; set; }
        public WorkflowDesignerMcpActivityConfigurationValue NewValue { get; set; } = new WorkflowDesignerMcpActivityConfigurationValue();
    }

    /// <summary>
    /// A copy of the alert configuration exposed through this surface. The defaults of 60, 540 and
    /// 1020 apply only when it is constructed directly, because FromAlert overwrites every
    /// property.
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
        public int AlertWhenNoMessagesReceivedMinutes { get; set; } = 60;
        public bool RestrictInactivityToHours { get; set; }
        public int InactivityStartMinute { get; set; } = 540;
        public int InactivityEndMinute { get; set; } = 1020;
        public string EmailBody { get; set; } = string.Empty;
        public bool UsePerReasonMessages { get; set; }
        public bool IsEmailBodyHTML { get; set; }
        public string[] Recipients { get; set; } = Array.Empty<string>();
        public Dictionary<string, string> ReasonMessages { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Copies each setting field by field. Recipients becomes a new array, so later changes to
        /// the Alert's address list do not show up here. A null ReasonMessages on the Alert becomes
        /// an empty dictionary. A null alert, or a null ToEmailAddress, throws a
        /// NullReferenceException.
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
            EmailBody = alert.EmailBody,
            UsePerReasonMessages = alert.UsePerReasonMessages,
            IsEmailBodyHTML = alert.IsEmailBodyHTML,
            Recipients = alert.ToEmailAddress.ToArray(),
            ReasonMessages = new Dictionary<string, string>(alert.ReasonMessages ?? new Dictionary<string, string>())
        };

        /// <summary>
        /// Returns the result of existing.Clone() with this object's settings written over it. Any
        /// Alert member not assigned below keeps whatever the clone carries. A null existing throws
        /// before anything is written.
        /// </summary>
        public Alert ApplyTo(Alert existing)
        {
            var updated = existing.Clone();
            updated.IsEnabled = IsEnabled;
            updated.AlertMethod = AlertMethod;
            updated.AlertWhenIntegrationStarted = AlertWhenIntegrationStarted;
            updated.AlertWhenIntegrationStopped = AlertWhenIntegrationStopped;
            updated.AlertOnIntegrationError = AlertOnIntegrationError;
            updated.AlertOnResponseError = AlertOnResponseError;
            updated.AlertWhenWorkflowNotification = AlertWhenWorkflowNotification;
            updated.AlertWhenHostServiceStarted = AlertWhenHostServiceStarted;
            updated.AlertWhenHostServiceStopped = AlertWhenHostServiceStopped;
            updated.AlertWhenNoMessagesReceived = AlertWhenNoMessagesReceived;
            updated.AlertWhenNoMessagesReceivedMinutes = AlertWhenNoMessagesReceivedMinutes;
            updated.RestrictInactivityToHours = RestrictInactivityToHours;
            updated.InactivityStartMinute = InactivityStartMinute;
            updated.InactivityEndMinute = InactivityEndMinute;
            updated.EmailBody = EmailBody;
            updated.UsePerReasonMessages = UsePerReasonMessages;
            updated.IsEmailBodyHTML = IsEmailBodyHTML;
            // Clears the list before adding, so the recipients replace the cloned list instead of
            // being appended to it. With two cloned addresses and three in Recipients, the result
            // holds three entries, not five.
            updated.ToEmailAddress.Clear();
            // A null Recipients array leaves the list empty instead of throwing.
            updated.ToEmailAddress.AddRange(Recipients ?? Array.Empty<string>());
            // Writes a new dictionary, so later edits to this object's ReasonMessages do not reach
            // the returned Alert. A null value becomes an empty dictionary.
            updated.ReasonMessages = new Dictionary<string, string>(ReasonMessages ?? new Dictionary<string, string>());
            return updated;
        }
    }

    /// <summary>
    /// Identifies one inspection by a reference and fingerprint pair. Update and create inputs
    /// carry that pair as InspectionOpaqueReference and InspectionFingerprint. SessionVersion is a
    /// long, and the receipt also reports whether mutation preparation is available.
    /// </summary>
    public sealed class WorkflowDesignerMcpInspectionReceipt
    {
        public int SchemaVersion { get; set; } = 1;
        public string OpaqueReference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public long SessionVersion { get; set; }
        public bool MutationPreparationAvailable { get; set; }
    }

    /// <summary>
    /// Describes an activity to add next to an anchor activity. The custom declaration pair starts
    /// empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivityCreateInput
    {
        public int SchemaVersion { get; set; } = 1;
        public string InspectionOpaqueReference { get; set; } = string.Empty;
        public string InspectionFingerprint { get; set; } = string.Empty;
        public string AnchorActivityOpaqueReference { get; set; } = string.Empty;
        /// <summary>
        /// An input that never sets this property asks for MllpSender.
        /// </summary>
        public WorkflowDesignerMcpActivityCreateType ActivityType { get; set; } = WorkflowDesignerMcpActivityCreateType.MllpSender;
        public string CustomDeclarationOpaqueReference { get; set; } = string.Empty;
        public string CustomDeclarationFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so leaving it unset is distinguishable from choosing the enum's first member.
        /// </summary>
        public WorkflowDesignerMcpMessageType? InitialMessageType { get; set; }
    }
}
