/*
 * Fixes the version numbers, length limits and policy code strings for AI-driven workflow
 * authoring. Command codes are dotted strings under ai.command that name an area and then an
 * action, as in ai.command.template.edit. Because each string is const, it is compiled into its
 * callers, so changing one needs every consumer rebuilt.
 */
namespace IntegrationHost.Types
{
    // Locked public contract constants. Some are not configured behavior settings.
    public static class WorkflowDesignerMcpAuthoringContract
    {
        // The durable mutation kind remains stable for compatibility and is
        // intentionally distinct from packaging, runtime, catalogue, or docs
        // versions. Earlier mutation coverage retains schema/catalogue
        // compatibility while workflow-lifecycle revision
        // exposes these derived working-copy properties additively.
        public const int SchemaVersion = 1;
        /// <summary>
        /// Catalogue and schema versions move separately: at 37 against 1, a catalogue bump does
        /// not imply a schema change.
        /// </summary>
        public const int CapabilityCatalogVersion = 37;

        // Current exact-name destination is one bounded UTF-8 line with
        // server trimming and no additional server-defined limit; 200
        // characters is the AI command's explicit safety limit.
        public const int MaximumActivityDisplayNameCharacters = 200;

        // Public change-plan/action policy codes. Receipt-backed call actions
        // remain stable even though the activity-authoring mutation kind has
        // different values.
        public const string ActivityCreateSemanticCode =
            "ai.command.activity.create";
        // Receipt-backed call action for the generic configuration action. It
        // dispatches exactly one Phase-1 target contract and never applies a
        // byte blob, arbitrary path, or multiple activities.
        public const string ActivityConfigurationSemanticCode =
            "ai.command.activity.configure";
        /// <summary>
        /// The per-activity codes extend the generic configure code with a kind suffix, so a prefix
        /// test on ai.command.activity.configure also matches these and the database sender code
        /// below.
        /// </summary>
        public const string MllpSenderConfigurationSemanticCode =
            "ai.command.activity.configure.mllp-sender";
        public const string TimerReceiverConfigurationSemanticCode =
            "ai.command.activity.configure.timer-receiver";
        public const string DicomSenderConfigurationSemanticCode =
            "ai.command.activity.configure.dicom-sender";

        // This constant records the converged public policy code. Earlier
        // runtime contracts must not be read as independent
        // descriptor/draft/save/proof bundles: transactional sender
        // disclosure, replay, diagnostics, and compatibility checks all
        // delegate to that one owner rather than this operation-specific bundle.
        public const string DatabaseSenderConnectionReferenceSemanticCode =
            "ai.command.activity.configure.database-sender-connection-reference";
        /// <summary>
        /// This diff code starts with activity.configured rather than ai.command, so ai.command
        /// prefix tests never match it.
        /// </summary>
        public const string DatabaseSenderConnectionReferenceSemanticDiffCode =
            "activity.configured.database-sender.connection-reference";

        /// <summary>
        /// Mapping, variable and filter codes use their own areas under ai.command rather than the
        /// activity area.
        /// </summary>
        public const string MappingAddSemanticCode =
            "ai.command.mapping.add";
        public const string SetVariableFromFieldSemanticCode =
            "ai.command.variable.add-from-field";
        public const string FieldPresenceFilterAddSemanticCode =
            "ai.command.filter.add-field-presence";

        // A filter predicate update keeps its existing index and rule behavior.
        public const string FilterAddSemanticCode =
            "ai.command.filter.add";

        public const string AuthoringItemDeleteSemanticCode =
            "ai.command.authoring-item.delete";
        /// <summary>
        /// Routing uses ai.command.routing rather than the activity area, so ai.command.activity
        /// prefix tests do not match it.
        /// </summary>
        public const string ActivityRoutingSemanticCode =
            "ai.command.routing.mutate";
        public const string ActivityDeleteSemanticCode =
            "ai.command.activity.delete";
        public const string TemplateEditSemanticCode =
            "ai.command.template.edit";
        public const string FormatterChangeSemanticCode =
            "ai.command.formatter.change";
        public const string ActivityTypeConversionSemanticCode =
            "ai.command.activity.convert-type";

        // Non-revisioned drafts stay conservative provisional evidence for saves.
        public const string DraftNoteSemanticCode =
            "ai.command.draft-note.set";
        /// <summary>
        /// The 240-character draft note limit is separate from the 200-character display-name limit
        /// above.
        /// </summary>
        public const int MaximumDraftNoteCharacters = 240;
    }
}
