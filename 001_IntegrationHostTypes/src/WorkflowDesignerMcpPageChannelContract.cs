/*
 * Holds the page-channel contract constants and sorts page request kinds into groups: read-only,
 * turn inspection, turn operation, preparation, authorized mutation, and sliding-lease activity.
 * Each classifier is a pure comparison against fixed enum members. The groups overlap: DraftUndo
 * and DraftRedo are both turn operations and sliding-lease activity. IsSlidingLeaseActivity is
 * built from the other classifiers, so changes to them carry over into it.
 */
namespace IntegrationHost.Types {
    public static class WorkflowDesignerMcpPageChannelContract {
        public const int CurrentSchemaVersion = 33;
        public const string EmptyTurnCancelledCode = "aiTurn.cancelledEmpty";
        public const string CancelledChangesKeptCode = "aiTurn.cancelled";
        public const string RoutePrefix = "WorkflowHost/WorkflowDesignerMcpPageBroker";

        /// <summary>
        /// Only these four kinds count as read-only. InspectForAuthoring is absent and is
        /// classified as a turn inspection instead.
        /// </summary>
        public static bool IsReadOnlyRequest(
            WorkflowDesignerMcpPageRequestKind kind) {
            return kind == WorkflowDesignerMcpPageRequestKind.GetPageStatus
                || kind == WorkflowDesignerMcpPageRequestKind.Inspect
                || kind == WorkflowDesignerMcpPageRequestKind.Validate
                || kind == WorkflowDesignerMcpPageRequestKind.GetGlobalVariableCatalog;
        }

        public static bool IsTurnInspectionRequest(
            WorkflowDesignerMcpPageRequestKind kind) {
            return kind == WorkflowDesignerMcpPageRequestKind.InspectForAuthoring;
        }

        /// <summary>
        /// Trace and PrepareForSave belong here but not to the sliding-lease set, while DraftUndo
        /// and DraftRedo belong to both.
        /// </summary>
        public static bool IsTurnOperationRequest(
            WorkflowDesignerMcpPageRequestKind kind) {
            return kind == WorkflowDesignerMcpPageRequestKind.Trace
                || kind == WorkflowDesignerMcpPageRequestKind.PrepareForSave
                || kind == WorkflowDesignerMcpPageRequestKind.DraftUndo
                || kind == WorkflowDesignerMcpPageRequestKind.DraftRedo;
        }

        /// <summary>
        /// Combines turn inspection, every preparation kind, authorized mutation, and undo/redo.
        /// Read-only kinds, Trace and PrepareForSave are excluded. A kind added to
        /// IsPreparationRequest joins this set without any change here.
        /// </summary>
        public static bool IsSlidingLeaseActivity(
            WorkflowDesignerMcpPageRequestKind kind) {
            return IsTurnInspectionRequest(kind)
                || IsPreparationRequest(kind)
                || IsAuthorizedMutationRequest(kind)
                || kind == WorkflowDesignerMcpPageRequestKind.DraftUndo
                || kind == WorkflowDesignerMcpPageRequestKind.DraftRedo;
        }

        /// <summary>
        /// Membership comes only from this explicit list. A new request kind returns false until it
        /// is added, even if its name begins with Prepare.
        /// </summary>
        public static bool IsPreparationRequest(
            WorkflowDesignerMcpPageRequestKind kind) {
            return kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareActivityCreate
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareActivityEnabled
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareActivityMoveAfter
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareActivityDelete
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareMllpSenderConfiguration
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareTimerReceiverConfiguration
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareDicomSenderConfiguration
                || kind == WorkflowDesignerMcpPageRequestKind.PrepareMappingAdd
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareSetVariableFromField
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareFieldPresenceFilterAdd
                || kind == WorkflowDesignerMcpPageRequestKind.PrepareFilterAdd
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareAuthoringItemDelete
                || kind == WorkflowDesignerMcpPageRequestKind.PrepareTemplateEdit
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareNamedTemplate
                || kind == WorkflowDesignerMcpPageRequestKind.PrepareTransformer
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareFilterManagement
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareActivityMessageType
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareTemplateFieldBinding
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareActivityTypeConversion
                || kind == WorkflowDesignerMcpPageRequestKind.PrepareDraftNote
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareTemplateVariableFormatterChange
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareFormatterChange
                || kind == WorkflowDesignerMcpPageRequestKind
                    .PrepareDatabaseSenderConnectionReference;
        }

        /// <summary>
        /// Only ApplyAuthorizedMutation qualifies. It is also counted as sliding-lease activity.
        /// </summary>
        public static bool IsAuthorizedMutationRequest(
            WorkflowDesignerMcpPageRequestKind kind) {
            return kind == WorkflowDesignerMcpPageRequestKind
                .ApplyAuthorizedMutation;
        }
    }
}
