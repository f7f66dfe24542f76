/*
 * Defines the read-only responses the assistant receives about the designer: service status, the
 * capability catalog, page status, and a workflow inspection built from nested summaries of
 * activities, mapping fields, template slots, samples and variables. Each response takes its
 * SchemaVersion from one shared constant when it is built. Strings and arrays start empty, so a
 * fresh result serializes with no null strings or lists until a producer fills them. Items refer
 * to each other only through opaque reference strings, such as an activity naming its parent or a
 * template slot naming its activity, and never through object links.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>
    /// The three version numbers are copied into result properties at construction, so editing one
    /// changes what every newly built result reports, while a deserialized result keeps the number
    /// its JSON carried. The built-in name list is an Array.AsReadOnly wrapper around an array
    /// reachable only through that property, so callers can read the seven names but cannot add,
    /// remove or replace them.
    /// </summary>
    public static class WorkflowDesignerMcpReadOnlyContract
    {
        public const int SchemaVersion = 2;
        public const int CapabilityCatalogVersion = 43;
        public const int GlobalVariableCatalogVersion = 3;

        /// <summary>Canonical names of the sequencing and arithmetic variables maintained by Workflow Designer templates.</summary>
        public static IReadOnlyList<string> BuiltInWorkflowVariableNames { get; } = Array.AsReadOnly(new[]
        {
            "Counter(1)", "SetID", "MessageID", "CurrentDateTime", "ReceivedDate", "WorkflowError", "WorkflowInstanceID"
        });
    }

    /// <summary>
    /// Port is an int and State is an enum, so both read as their zero values until the producer
    /// sets them, while the strings start empty.
    /// </summary>
    public sealed class WorkflowDesignerMcpServiceStatusResult
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public WorkflowDesignerMcpServiceState State { get; set; }
        public string LoopbackUrl { get; set; } = string.Empty;
        public int Port { get; set; }
        public string StatusCode { get; set; } = string.Empty;
    }

    /// <summary>
    /// Both flags start false, so a descriptor the producer does not mark reads as needing no page
    /// grant and as not read-only.
    /// </summary>
    public sealed class WorkflowDesignerMcpCapabilityDescriptor
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string InputContract { get; set; } = string.Empty;
        public string OutputContract { get; set; } = string.Empty;
        public bool RequiresPageGrant { get; set; }
        public bool IsReadOnly { get; set; }
    }

    /// <summary>
    /// CatalogVersion defaults to 43 and is separate from SchemaVersion 2, so the tool catalog
    /// number can change without a schema change. The DescriptionAttribute on AuthoringGuidance is
    /// reflection metadata only; Newtonsoft does not write it into the JSON.
    /// </summary>
    public sealed class WorkflowDesignerMcpCapabilitiesResult
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public int CatalogVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.CapabilityCatalogVersion;
        public string ProductScope { get; set; } = string.Empty;
        public string Topology { get; set; } = string.Empty;
        public bool SupportsOnlyOpenDesignerPages { get; set; }
        public bool RequiresExplicitPageGrant { get; set; }
        public bool AuthoringAvailable { get; set; }
        public bool TraceAvailable { get; set; }
        public bool PrepareForSaveAvailable { get; set; }
        public bool SaveAvailable { get; set; }
        public WorkflowDesignerMcpCapabilityDescriptor[] Tools { get; set; } = Array.Empty<WorkflowDesignerMcpCapabilityDescriptor>();
        /// <summary>
        /// Cross-cutting, source-verified guidance an AI authoring client should retain for the entire page.
        /// It is dynamic host data, not a security, source, or page-data disclosure grant.
        /// </summary>
        [System.ComponentModel.Description(
            "Source-verified cross-cutting authoring guidance for workflow execution order, " +
            "binding availability, template roles, and disabled activities.")]
        public string[] AuthoringGuidance { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// If GrantExpiresAtUtc is never set, it holds DateTimeOffset.MinValue with zero offset, so an
    /// unset expiry compares as earlier than any real time. The other flags and states are
    /// independent fields, each starting false or at its enum's zero value.
    /// </summary>
    public sealed class WorkflowDesignerMcpPageStatusResult
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public string StatusCode { get; set; } = string.Empty;
        public bool AllowMessageDataSharing { get; set; }
        public long SessionVersion { get; set; }
        public DateTimeOffset GrantExpiresAtUtc { get; set; }
        /// <summary>Current host eligibility and expiry state; timing races remain possible during calls.</summary>
        public WorkflowDesignerMcpPageEligibilityState EligibilityState { get; set; }
        /// <summary>Whether the page still advertises its verified control anchor.</summary>
        public bool IsControlEnabled { get; set; }
        /// <summary>User-held AI-turn presentation and effective-edit readiness.</summary>
        public WorkflowDesignerMcpAiTurnState AiTurnState { get; set; }
        /// <summary>Whether persisted grant state still contains this browser's exclusive edit lock.</summary>
        public bool IsAiEditLockHeld { get; set; }
        public bool IsDirty { get; set; }
        public WorkflowDesignerMcpDraftDurabilityState DraftDurabilityState { get; set; }
        public WorkflowDesignerMcpDraftRecoveryState DraftRecoveryState { get; set; }
        public bool HasPendingDraftWrite { get; set; }
        public bool RequiresFreshInspection { get; set; }
    }

    /// <summary>
    /// ParentOpaqueReference holds another summary's OpaqueReference, so a flat array of these
    /// summaries can be rebuilt into the activity tree, with OutlineDepth giving each entry's
    /// level.
    /// </summary>
    public sealed class WorkflowDesignerMcpActivitySummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        /// <summary>The document root has an empty parent reference.</summary>
        public string ParentOpaqueReference { get; set; } = string.Empty;
        public int OutlineDepth { get; set; }
        public string ActivityType { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Canonical, live-sample-free predictions for a newly added child of this activity.
        /// Common operators are pre-settled; dependency and native passthrough distinctions
        /// remain explicitly postponed to the destination slot.
        /// </summary>
        public WorkflowDesignerMcpMessageTypePreflight[] MessageTypePreflights { get; set; } = Array.Empty<WorkflowDesignerMcpMessageTypePreflight>();
        /// <summary>Stable, safe implementation discriminators; no concrete settings values.</summary>
        public string[] ConfigurationFieldCodes { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Allowed defaults to false, so an entry the producer does not mark reads as blocked. The
    /// three strings start empty.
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
    /// A snapshot of one MLLP sender's settings, linked to its activity only through
    /// ActivityOpaqueReference. Port, TimeoutSeconds and the booleans read as zero and false when
    /// unset.
    /// </summary>
    public sealed class WorkflowDesignerMcpMllpSenderSettingsSummary
    {
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public bool HasCustomDisplayNameIntent { get; set; }
        public string DisplayNameIntent { get; set; } = string.Empty;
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
    /// Linked to its activity through ActivityOpaqueReference. The DescriptionAttribute on
    /// IsWholeMessage is reflection metadata and does not change the serialized JSON.
    /// </summary>
    public sealed class WorkflowDesignerMcpMappingFieldSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string CanonicalPath { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public string MessageFormat { get; set; } = string.Empty;
        public WorkflowDesignerMcpMappingFieldUsage Usage { get; set; }
        public WorkflowDesignerMcpMappingMessageRole MessageRole { get; set; }
        /// <summary>
        /// Ordinal-free reference to the complete received, sent, or response message.
        /// It never grants, reveals, or requires access to the underlying message text.
        /// </summary>
        [System.ComponentModel.Description(
            "True for an entire received, sent, or response message. Use its opaque reference " +
            "with SourceField and WholeTemplate to bind an activity input without requiring a sample " +
            "or creating a variable.")]
        public bool IsWholeMessage { get; set; }
    }

    public sealed class WorkflowDesignerMcpDataTableSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
    }

    /// <summary>
    /// The fingerprint leaves out enabled state, so disabling or re-enabling an item keeps the same
    /// value, and the item can still be matched across that change.
    /// </summary>
    public sealed class WorkflowDesignerMcpAuthoringItemSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        /// <summary>Fingerprint of the structural authoring item, independent of its enabled/disabled state.</summary>
        public string Fingerprint { get; set; } = string.Empty;
        public WorkflowDesignerMcpAuthoringItemKind Kind { get; set; }
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public string DisplayLabel { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// FormatterFamilies starts as an empty array, and an empty list here means no compatible
    /// family, so a producer that never fills it reports that no family is compatible. Both
    /// formatter flags start false.
    /// </summary>
    public sealed class WorkflowDesignerMcpTemplateVariableExpressionSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        /// <summary>Fingerprint of this expression's identity, formatter presence, and formatter family.</summary>
        public string Fingerprint { get; set; } = string.Empty;
        public string WorkflowVariableOpaqueReference { get; set; } = string.Empty;
        /// <summary>Stable fingerprint of the referenced workflow variable identity, independent of its ordinal.</summary>
        public string WorkflowVariableFingerprint { get; set; } = string.Empty;
        /// <summary>Whether this expression currently has a formatter. Non-empty text is output only when true.</summary>
        public bool HasFormatter { get; set; }
        /// <summary>Whether this slot's expression may change between formatter and unformatted output.</summary>
        public bool CanChangeFormatter { get; set; }
        /// <summary>Compatible normalized formatter families; a concise empty list is behavior, not an unknown.</summary>
        public WorkflowDesignerMcpTemplateVariableFormatterFamily[] FormatterFamilies { get; set; } = Array.Empty<WorkflowDesignerMcpTemplateVariableFormatterFamily>();
    }

    /// <summary>
    /// DisclosureState defaults to ContentDisclosed, so a producer that withholds content has to
    /// change the state as well as leave DisclosedContent empty; a fresh instance otherwise reads
    /// as disclosed content of zero length. Utf8ByteCount differs from the string's Length because
    /// C# strings are UTF-16: "é" has Length 1 but 2 UTF-8 bytes, and a character outside the Basic
    /// Multilingual Plane has Length 2 and 4 bytes.
    /// </summary>
    public sealed class WorkflowDesignerMcpTemplateSlotSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        /// <summary>Fingerprint of this workflow-relative key and its typed disclosure contract.</summary>
        public string Fingerprint { get; set; } = string.Empty;
        public string ActivityOpaqueReference { get; set; } = string.Empty;
        public WorkflowDesignerMcpTemplateSlotKind Slot { get; set; }
        public WorkflowDesignerMcpTemplateFormat Format { get; set; }
        public string DisplayLabel { get; set; } = string.Empty;
        /// <summary>Whether message bytes, byte offsets, parser spans, and unresolved spans may be disclosed safely.</summary>
        public WorkflowDesignerMcpTemplateDisclosureState DisclosureState { get; set; } = WorkflowDesignerMcpTemplateDisclosureState.ContentDisclosed;
        /// <summary>Authored template content; must be empty when this slot's content is not disclosed.</summary>
        public string DisclosedContent { get; set; } = string.Empty;
        /// <summary>Canonical UTF-8 content length. Consult <see cref="DisclosedContent"/> for ordinal access.</summary>
        public int Utf8ByteCount { get; set; }
        /// <summary>Placeholder and mutation spans needing resolution; exclusive of the match's closing delimiter.</summary>
        public WorkflowDesignerMcpUnresolvedTemplateBinding[] UnresolvedBindings { get; set; } = Array.Empty<WorkflowDesignerMcpUnresolvedTemplateBinding>();
        /// <summary>Live complete message versions that may be used to safely preview this template.</summary>
        public WorkflowDesignerMcpSampleMessageSummary[] AvailableSamples { get; set; } = Array.Empty<WorkflowDesignerMcpSampleMessageSummary>();
        /// <summary>
        /// Sanitized Workflow Designer selector variables. General-purpose grammar and slot-specific formatters
        /// are not inferred from substring or string-family heuristics.
        /// </summary>
        public WorkflowDesignerMcpTemplateVariableExpressionSummary[] VariableExpressions { get; set; } = Array.Empty<WorkflowDesignerMcpTemplateVariableExpressionSummary>();
    }

    /// <summary>
    /// A binding spans from StartOffset up to, but not including, StartOffset plus Length. For
    /// example, StartOffset 10 with Length 5 covers offsets 10 through 14.
    /// </summary>
    public sealed class WorkflowDesignerMcpUnresolvedTemplateBinding
    {
        public int StartOffset { get; set; }
        public int Length { get; set; }
        public string Expression { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string RecommendedAction { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpSampleMessageSummary
    {
        public string Reference { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public WorkflowDesignerMcpTemplateFormat Format { get; set; }
        public bool IsEmpty { get; set; }
    }

    public sealed class WorkflowDesignerMcpWorkflowVariableSummary
    {
        public string OpaqueReference { get; set; } = string.Empty;
        /// <summary>Workflow-relative fingerprint of its canonical short name and defining activity ordinal.</summary>
        public string Fingerprint { get; set; } = string.Empty;
        public string CanonicalName { get; set; } = string.Empty;
        public string DefiningActivityOpaqueReference { get; set; } = string.Empty;
    }

    public sealed class WorkflowDesignerMcpInspectionResult
    {
        public int SchemaVersion { get; set; } = WorkflowDesignerMcpReadOnlyContract.SchemaVersion;
        public bool AllowMessageDataSharing { get; set; }
        public long SessionVersion { get; set; }
        public long DocumentVersion { get; set; }
        /// <summary>
        /// ActivityCount, ConnectionCount and WorkflowVariableCount are separate integers, and
        /// nothing in this class ties them to the lengths of Activities or WorkflowVariables.
        /// </summary>
        public int ActivityCount { get; set; }
        public int ConnectionCount { get; set; }
        public int WorkflowVariableCount { get; set; }
        public string WorkflowName { get; set; } = string.Empty;
        /// <summary>
        /// SelectedActivity starts as a blank summary, not null, so a non-null value says nothing
        /// about selection; test HasSelectedActivity instead.
        /// </summary>
        public bool HasSelectedActivity { get; set; }
        public WorkflowDesignerMcpActivitySummary SelectedActivity { get; set; } = new WorkflowDesignerMcpActivitySummary();
        public WorkflowDesignerMcpActivitySummary[] Activities { get; set; } = Array.Empty<WorkflowDesignerMcpActivitySummary>();
        public WorkflowDesignerMcpMappingFieldSummary[] MappingFields { get; set; } = Array.Empty<WorkflowDesignerMcpMappingFieldSummary>();
        public WorkflowDesignerMcpDataTableSummary[] DataTables { get; set; } = Array.Empty<WorkflowDesignerMcpDataTableSummary>();
        public WorkflowDesignerMcpAuthoringItemSummary[] AuthoringItems { get; set; } = Array.Empty<WorkflowDesignerMcpAuthoringItemSummary>();
        public WorkflowDesignerMcpTemplateSlotSummary[] TemplateSlots { get; set; } = Array.Empty<WorkflowDesignerMcpTemplateSlotSummary>();
        public WorkflowDesignerMcpNamedTemplateSetSummary[] NamedTemplateSets { get; set; } = Array.Empty<WorkflowDesignerMcpNamedTemplateSetSummary>();
        public WorkflowDesignerMcpTransformerHostSummary[] TransformerHosts { get; set; } = Array.Empty<WorkflowDesignerMcpTransformerHostSummary>();
        public WorkflowDesignerMcpFilterSetSummary[] FilterSets { get; set; } = Array.Empty<WorkflowDesignerMcpFilterSetSummary>();
        public WorkflowDesignerMcpCustomTransformerDeclarationSummary[] CustomTransformerDeclarations { get; set; } = Array.Empty<WorkflowDesignerMcpCustomTransformerDeclarationSummary>();
        public WorkflowDesignerMcpCustomActivityDeclarationSummary[] CustomActivityDeclarations { get; set; } = Array.Empty<WorkflowDesignerMcpCustomActivityDeclarationSummary>();
        public WorkflowDesignerMcpGlobalVariableDefinition[] GlobalVariableDefinitions { get; set; } = Array.Empty<WorkflowDesignerMcpGlobalVariableDefinition>();
        /// <summary>Live workflow-defined variables that the current source snapshot proves have a visible ordinal.</summary>
        public WorkflowDesignerMcpWorkflowVariableSummary[] WorkflowVariables { get; set; } = Array.Empty<WorkflowDesignerMcpWorkflowVariableSummary>();
        /// <summary>Canonical transform endpoints within this page grant; durable workflow state remains unavailable.</summary>
        public WorkflowDesignerMcpFormatterTargetSummary[] FormatterTargets { get; set; } = Array.Empty<WorkflowDesignerMcpFormatterTargetSummary>();
        /// <summary>Shared typed lookup tables. Value pairs remain policy/data-taint controlled and are not disclosed.</summary>
        public WorkflowDesignerMcpLookupTableSummary[] LookupTables { get; set; } = Array.Empty<WorkflowDesignerMcpLookupTableSummary>();
        public WorkflowDesignerMcpMllpSenderSettingsSummary[] MllpSenderSettings { get; set; } = Array.Empty<WorkflowDesignerMcpMllpSenderSettingsSummary>();
        /// <summary>
        /// Like every array above, this starts empty. Each inventory has its own truncation flag,
        /// and IsTruncated is a separate field, so readers test the flag for the inventory they
        /// use.
        /// </summary>
        public WorkflowDesignerMcpActivityConfigurationSummary[] ActivityConfigurations { get; set; } = Array.Empty<WorkflowDesignerMcpActivityConfigurationSummary>();
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool MappingFieldsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool DataTablesTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool AuthoringItemsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool NamedTemplateSetsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool TransformerHostsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool FilterSetsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool CustomTransformerDeclarationsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool CustomActivityDeclarationsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool GlobalVariableDefinitionsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool FormatterTargetsTruncated { get; set; }
        /// <summary>Independent grant-local truncation flags, present on populated and empty returned pages alike.</summary>
        public bool LookupTablesTruncated { get; set; }
        /// <summary>Any requested read-only inventory exceeded the host-imposed limit.</summary>
        public bool IsTruncated { get; set; }
        /// <summary>The maximum item count, or for a singular object the maximum UTF-8 bytes, applied by the host.</summary>
        public int AppliedLimit { get; set; }
        /// <summary>
        /// Unlike the arrays and SelectedActivity, AuthoringReceipt has no initializer and stays
        /// null unless the producer sets it.
        /// </summary>
        public WorkflowDesignerMcpInspectionReceipt AuthoringReceipt { get; set; }
    }
}
