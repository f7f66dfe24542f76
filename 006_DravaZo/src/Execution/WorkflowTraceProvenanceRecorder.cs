/*
 * Records an ordered trace of a workflow run as checkpoints and contributions in one
 * WorkflowTraceProvenance. A caller opens a checkpoint with BeginCheckpoint, which snapshots the
 * message and variables, and closes it with CompleteCheckpoint, which snapshots them again and
 * adds evidence specific to the action type. Condition checks recorded in between attach to the
 * most recently opened scope that is still active. Template resolution wraps its own checkpoint:
 * substitutions are collected, then turned into contributions when resolution completes. Source
 * positions from one pass are kept per activity id so a later pass for the same activity can reuse
 * them. In metadata-only mode, text, values, messages and variables are left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DravaZo.Functions.Settings;
using IntegrationHost.Types;

namespace DravaZo.Execution
{
    /// <summary>
    /// Keeps mutable state across calls with no locking, so one instance serves one workflow run at
    /// a time.
    /// </summary>
    internal sealed class WorkflowTraceProvenanceRecorder
    {
        /// <summary>
        /// When true, checkpoints keep only ids, kind, status and condition results. Labels, paths,
        /// values, message snapshots and variable snapshots are blanked or skipped.
        /// </summary>
        private readonly bool metadataOnly;
        /// <summary>
        /// Last number handed out by NextSequence. Checkpoints and contributions share it, so
        /// together they form a single ordered timeline.
        /// </summary>
        private long sequence;
        private readonly WorkflowTraceProvenance provenance = new WorkflowTraceProvenance();
        /// <summary>
        /// At most one template resolution is tracked. A second BeginTemplateResolution replaces
        /// this reference, and CompleteTemplateResolution clears it.
        /// </summary>
        private TemplateResolutionScope activeTemplateResolution;
        /// <summary>
        /// Source positions left by a finished template resolution, keyed by activity setting id. A
        /// later resolution of the same activity consumes them to link its substitutions back to
        /// where they came from.
        /// </summary>
        private readonly Dictionary<Guid, List<TemplateSourceCandidate>> pendingTemplateSources =
            new Dictionary<Guid, List<TemplateSourceCandidate>>();
        /// <summary>
        /// Open checkpoint scopes in the order they were opened. The last entry is the innermost
        /// scope, and it receives condition checks.
        /// </summary>
        private readonly List<WorkflowTraceCheckpointScope> activeCheckpointScopes = new List<WorkflowTraceCheckpointScope>();

        internal WorkflowTraceProvenanceRecorder(bool metadataOnly = false)
        {
            this.metadataOnly = metadataOnly;
        }

        internal WorkflowTraceProvenance Result
        {
            get { return provenance; }
        }

        /// <summary>
        /// Snapshots the current message and variables before an action runs and registers the
        /// scope as active. The same scope must later be passed to CompleteCheckpoint, or it stays
        /// on the active list.
        /// </summary>
        internal WorkflowTraceCheckpointScope BeginCheckpoint(
            WorkflowInstance workflowInstance,
            Guid componentSettingId,
            string kind,
            string label,
            int actionIndex = 0,
            string sourcePath = "",
            string sourceValue = "")
        {
            // The activity id is the current activity instance's id, or the workflow's own id when
            // no activity is current.
            var scope = new WorkflowTraceCheckpointScope
            {
                ActivitySettingId = workflowInstance.CurrentActivityInstance?.Id ?? workflowInstance.Id,
                ComponentSettingId = componentSettingId,
                ActionIndex = actionIndex,
                Kind = kind ?? string.Empty,
                Label = metadataOnly ? string.Empty : label ?? string.Empty,
                SourcePath = metadataOnly ? string.Empty : sourcePath ?? string.Empty,
                SourceValue = metadataOnly ? string.Empty : sourceValue ?? string.Empty,
                BeforeMessage = metadataOnly ? null : CaptureCurrentMessage(workflowInstance),
                VariablesBefore = metadataOnly ? new Dictionary<string, string>() : workflowInstance.GetTraceVariablesSnapshot()
            };
            activeCheckpointScopes.Add(scope);
            return scope;
        }

        /// <summary>
        /// Returns null and records nothing for a null scope. Otherwise the checkpoint takes its
        /// sequence number now, at completion, so a nested checkpoint that finishes first gets the
        /// lower number.
        /// </summary>
        internal WorkflowTraceProvenanceCheckpoint CompleteCheckpoint(
            WorkflowInstance workflowInstance,
            WorkflowTraceCheckpointScope scope,
            string status,
            string detail = "",
            DravaZo.Functions.Settings.ITransformerAction action = null)
        {
            if (scope == null)
            {
                return null;
            }

            // Metadata mode records the action's type name as the label, and copies only the
            // condition results from the scope.
            if (metadataOnly)
            {
                workflowInstance.CheckTraceExecution();
                var metadataCheckpoint = new WorkflowTraceProvenanceCheckpoint
                {
                    Sequence = NextSequence(),
                    ActivitySettingId = scope.ActivitySettingId,
                    ComponentSettingId = scope.ComponentSettingId,
                    ActionIndex = scope.ActionIndex,
                    Kind = scope.Kind,
                    Status = status ?? string.Empty,
                    Label = action?.GetType().Name ?? string.Empty,
                    ConditionEvaluationCaptured = scope.ConditionEvaluationCaptured,
                    ConditionChecks = new List<WorkflowTraceConditionCheck>(scope.ConditionChecks)
                };
                provenance.Checkpoints.Add(metadataCheckpoint);
                RemoveActiveCheckpointScope(scope);
                return metadataCheckpoint;
            }

            // Pairs the before-snapshots held in the scope with after-snapshots taken now, so a
            // reader can compare the message and variables across the action.
            var checkpoint = new WorkflowTraceProvenanceCheckpoint
            {
                Sequence = NextSequence(),
                ActivitySettingId = scope.ActivitySettingId,
                ComponentSettingId = scope.ComponentSettingId,
                ActionIndex = scope.ActionIndex,
                Kind = scope.Kind,
                Status = status ?? string.Empty,
                Label = scope.Label,
                Detail = detail ?? string.Empty,
                SourcePath = scope.SourcePath,
                SourceValue = scope.SourceValue,
                BeforeMessage = scope.BeforeMessage,
                AfterMessage = CaptureCurrentMessage(workflowInstance),
                VariablesBefore = scope.VariablesBefore,
                VariablesAfter = workflowInstance.GetTraceVariablesSnapshot(),
                ConditionEvaluationCaptured = scope.ConditionEvaluationCaptured,
                ConditionChecks = new List<WorkflowTraceConditionCheck>(scope.ConditionChecks)
            };

            // Reads the value written at ToPath back from the target message after the action ran,
            // then adds a "mapping" contribution whose summary is the checkpoint label.
            var createMapping = action as CreateMappingTransformerAction;
            if (createMapping != null)
            {
                checkpoint.DestinationPath = createMapping.ToPath ?? string.Empty;
                var target = workflowInstance.GetMessage(createMapping.ToSetting, createMapping.ToDirection);
                checkpoint.DestinationValue = target?.GetValueAtPath(createMapping.ToPath) ?? string.Empty;
                AddContribution(checkpoint, "mapping", checkpoint.DestinationPath, checkpoint.DestinationValue);
            }
            else if (action is CreateVariableTransformerAction createVariable)
            {
                // The stored value is the variable as it stands after the action, or empty if the
                // lookup returns null.
                checkpoint.VariableName = createVariable.VariableName ?? string.Empty;
                checkpoint.DestinationValue = workflowInstance.GetVariable(createVariable.VariableName) ?? string.Empty;
                AddContribution(checkpoint, "variable-assignment", string.Empty, checkpoint.DestinationValue);
            }
            else if (action is BeginConditionalTransformerAction conditional)
            {
                // The outcome is appended, for example "condition:true", only when a condition
                // check reached this scope. Without one, ConditionResult may not reflect this
                // evaluation.
                if (scope.ConditionEvaluationCaptured)
                {
                    checkpoint.Detail = AppendDetail(checkpoint.Detail,
                        "condition:" + conditional.ConditionResult.ToString().ToLowerInvariant());
                }
            }
            else if (action is ForEachTransformerAction forEach)
            {
                checkpoint.Detail = AppendDetail(checkpoint.Detail, $"foreach-iterator:{forEach.Iterator}");
            }
            else if (action is AppendLineTransformerAction || action is NotificationTransformerAction)
            {
                // These actions emit the source text unchanged, so the destination value equals
                // the source value.
                checkpoint.DestinationValue = checkpoint.SourceValue;
            }

            provenance.Checkpoints.Add(checkpoint);
            RemoveActiveCheckpointScope(scope);
            return checkpoint;
        }

        /// <summary>
        /// A check with no open scope, or a null check, is dropped. In metadata mode a reduced copy
        /// is stored that holds only the index, the evaluated flag and the result.
        /// </summary>
        internal void RecordConditionCheck(WorkflowTraceConditionCheck check)
        {
            if (check == null || activeCheckpointScopes.Count == 0)
            {
                return;
            }

            // Attaches to the innermost open scope, so a condition evaluated inside nested
            // checkpoints belongs to the latest one opened.
            var scope = activeCheckpointScopes[activeCheckpointScopes.Count - 1];
            scope.ConditionEvaluationCaptured = true;
            scope.ConditionChecks.Add(metadataOnly
                ? new WorkflowTraceConditionCheck
                {
                    Index = check.Index,
                    Evaluated = check.Evaluated,
                    Result = check.Result
                }
                : check);
        }

        /// <summary>
        /// Searches from the end by reference. Scopes closed out of order are still removed, and a
        /// scope that is not on the list is ignored.
        /// </summary>
        private void RemoveActiveCheckpointScope(WorkflowTraceCheckpointScope scope)
        {
            for (var index = activeCheckpointScopes.Count - 1; index >= 0; index--)
            {
                if (ReferenceEquals(activeCheckpointScopes[index], scope))
                {
                    activeCheckpointScopes.RemoveAt(index);
                    return;
                }
            }
        }

        /// <summary>
        /// Joins evidence with "; ". For example, detail "x" plus "foreach-iterator:3" gives "x;
        /// foreach-iterator:3", while an empty detail gives just the evidence.
        /// </summary>
        private static string AppendDetail(string detail, string evidence)
        {
            return string.IsNullOrWhiteSpace(detail) ? evidence : detail + "; " + evidence;
        }

        /// <summary>
        /// Opens and closes a checkpoint at once, using the workflow id as the component id and
        /// action index 0.
        /// </summary>
        internal void RecordMessageAcquired(WorkflowInstance workflowInstance, string label)
        {
            var scope = BeginCheckpoint(workflowInstance, workflowInstance.Id, "message-acquired", label, 0, string.Empty, string.Empty);
            CompleteCheckpoint(workflowInstance, scope, "completed");
        }

        /// <summary>
        /// Does nothing in metadata mode, which means every later template Record call and
        /// CompleteTemplateResolution also returns early.
        /// </summary>
        internal void BeginTemplateResolution(
            WorkflowInstance workflowInstance,
            Guid activitySettingId,
            string template,
            bool captureUnresolved,
            string sourceTemplateProperty)
        {
            if (metadataOnly)
            {
                return;
            }

            var scope = BeginCheckpoint(workflowInstance, activitySettingId, "template-resolution", "Resolve outbound template");
            // BeginCheckpoint took the id of the current activity instance. It is overwritten so
            // the checkpoint, and the pending-source map that uses this id, refer to the given
            // activity.
            scope.ActivitySettingId = activitySettingId;
            activeTemplateResolution = new TemplateResolutionScope
            {
                Checkpoint = scope,
                Template = template ?? string.Empty,
                CaptureUnresolved = captureUnresolved,
                SourceTemplateProperty = sourceTemplateProperty ?? string.Empty
            };
        }

        /// <summary>
        /// Records a resolved expression at its position in the output text. The source position
        /// comes from this template when it is known, or from a pending candidate left by an
        /// earlier pass.
        /// </summary>
        internal void RecordTemplateSubstitution(string expression, string value, int destinationStart, int destinationLength, int sourceStart, int sourceLength)
        {
            if (activeTemplateResolution == null) return;
            var source = ResolveTemplateSourceCandidate(expression, sourceStart, sourceLength);
            activeTemplateResolution.Substitutions.Add(new TemplateSubstitution
            {
                Expression = expression ?? string.Empty,
                Value = value ?? string.Empty,
                DestinationStart = destinationStart,
                DestinationLength = destinationLength,
                SourceTemplateProperty = source?.PropertyName ?? string.Empty,
                SourceTemplateStart = source?.Start ?? -1,
                SourceTemplateLength = source?.Length ?? 0,
                Resolved = true
            });
        }

        /// <summary>
        /// Same as RecordTemplateSubstitution but with no value, marked unresolved. It becomes a
        /// contribution only when CaptureUnresolved is set.
        /// </summary>
        internal void RecordUnresolvedTemplateSubstitution(string expression, int destinationStart, int destinationLength, int sourceStart, int sourceLength)
        {
            if (activeTemplateResolution == null) return;
            var source = ResolveTemplateSourceCandidate(expression, sourceStart, sourceLength);
            activeTemplateResolution.Substitutions.Add(new TemplateSubstitution
            {
                Expression = expression ?? string.Empty,
                DestinationStart = destinationStart,
                DestinationLength = destinationLength,
                SourceTemplateProperty = source?.PropertyName ?? string.Empty,
                SourceTemplateStart = source?.Start ?? -1,
                SourceTemplateLength = source?.Length ?? 0,
                Resolved = false
            });
        }

        /// <summary>
        /// SetID substitutions have no output offset, so DestinationStart is -1. The source is
        /// matched by structure instead: header "PID", instance 1 and field 2 give path "PID-2" and
        /// key "PID:1:2".
        /// </summary>
        internal void RecordWorkflowSetIdSubstitution(string segmentHeader, int segmentInstance, int fieldLocation, string value)
        {
            if (activeTemplateResolution == null) return;
            var path = $"{segmentHeader}-{fieldLocation}";
            var source = TakePendingStructuralCandidate(
                activeTemplateResolution.Checkpoint.ActivitySettingId,
                CreateStructuralKey(segmentHeader, segmentInstance, fieldLocation));
            activeTemplateResolution.Substitutions.Add(new TemplateSubstitution
            {
                Expression = "SetID",
                Value = value ?? string.Empty,
                DestinationPath = path,
                DestinationStart = -1,
                DestinationLength = value?.Length ?? 0,
                SourceTemplateProperty = source?.PropertyName ?? string.Empty,
                SourceTemplateStart = source?.Start ?? -1,
                SourceTemplateLength = source?.Length ?? 0,
                Resolved = true,
                Summary = "Set ID " + path
            });
        }

        /// <summary>
        /// Records every literal "${SetID}" still present in the output as unresolved, using its
        /// offset in the text. It only does this when unresolved values are being captured.
        /// </summary>
        internal void RecordRemainingWorkflowSetIds(string text)
        {
            if (activeTemplateResolution == null || !activeTemplateResolution.CaptureUnresolved || string.IsNullOrEmpty(text)) return;
            const string token = "${SetID}";
            // Continues searching after the end of each match, so neighbouring tokens are each
            // found once.
            for (int start = text.IndexOf(token, StringComparison.Ordinal); start >= 0; start = text.IndexOf(token, start + token.Length, StringComparison.Ordinal))
            {
                var source = TakePendingStructuralCandidate(activeTemplateResolution.Checkpoint.ActivitySettingId, ResolveStructuralKey(text, start));
                activeTemplateResolution.Substitutions.Add(new TemplateSubstitution
                {
                    Expression = "SetID",
                    DestinationStart = start,
                    DestinationLength = token.Length,
                    SourceTemplateProperty = source?.PropertyName ?? string.Empty,
                    SourceTemplateStart = source?.Start ?? -1,
                    SourceTemplateLength = source?.Length ?? 0,
                    Resolved = false
                });
            }
        }

        /// <summary>
        /// Must follow BeginTemplateResolution. The scope is cleared before any other work, so
        /// later Record calls are ignored even if the completion fails.
        /// </summary>
        internal void CompleteTemplateResolution(WorkflowInstance workflowInstance, string resolvedText, DravaZo.Functions.MessageTypes messageType)
        {
            var resolution = activeTemplateResolution;
            activeTemplateResolution = null;
            if (resolution == null) return;
            var checkpoint = CompleteCheckpoint(
                workflowInstance,
                resolution.Checkpoint,
                "completed",
                $"{resolution.Substitutions.Count(item => item.Resolved)} substitution(s), {resolution.Substitutions.Count(item => !item.Resolved)} unresolved");
            // Replaces the message snapshot taken at completion with the resolved outbound text,
            // because the resolved text is what this checkpoint produced.
            checkpoint.AfterMessage = new WorkflowTraceMessageSnapshot
            {
                SettingId = resolution.Checkpoint.ActivitySettingId,
                Direction = "outbound",
                MessageType = messageType.ToString(),
                Text = resolvedText ?? string.Empty
            };
            // Only substitutions with a known source position (start 0 or more) are kept for a
            // later pass. Any earlier candidates stored for this activity are replaced.
            if (!string.IsNullOrWhiteSpace(resolution.SourceTemplateProperty))
            {
                pendingTemplateSources[checkpoint.ActivitySettingId] = resolution.Substitutions
                    .Where(item => item.SourceTemplateStart >= 0)
                    .Select(item => new TemplateSourceCandidate
                    {
                        Expression = item.Expression,
                        PropertyName = item.SourceTemplateProperty,
                        Start = item.SourceTemplateStart,
                        Length = item.SourceTemplateLength,
                        StructuralKey = ResolveStructuralKey(resolution.Template, item.SourceTemplateStart)
                    })
                    .ToList();
            }
            foreach (var substitution in resolution.Substitutions)
            {
                // Unresolved substitutions are skipped unless capture was requested. Each emitted
                // contribution gets a sequence number after its checkpoint's number.
                if (!substitution.Resolved && !resolution.CaptureUnresolved) continue;
                provenance.Contributions.Add(new WorkflowTraceProvenanceContribution
                {
                    Sequence = NextSequence(),
                    CheckpointSequence = checkpoint.Sequence,
                    ActivitySettingId = checkpoint.ActivitySettingId,
                    Kind = substitution.Resolved ? "template-substitution" : "template-resolution-unresolved",
                    SourcePath = "${" + substitution.Expression + "}",
                    SourceValue = substitution.Value,
                    SourceTemplateProperty = substitution.SourceTemplateProperty,
                    SourceTemplateStart = substitution.SourceTemplateStart,
                    SourceTemplateLength = substitution.SourceTemplateLength,
                    DestinationPath = substitution.DestinationPath,
                    DestinationValue = substitution.Value,
                    DestinationStart = substitution.DestinationStart,
                    DestinationLength = substitution.DestinationLength,
                    VariableName = substitution.Expression,
                    Summary = !string.IsNullOrWhiteSpace(substitution.Summary) ? substitution.Summary : substitution.Resolved ? "Template substitution ${" + substitution.Expression + "}" : "Unresolved template value ${" + substitution.Expression + "}"
                });
            }
            // A capture-unresolved pass removes all candidates for this activity, including any
            // just stored above, so later resolutions start without them.
            if (resolution.CaptureUnresolved)
            {
                pendingTemplateSources.Remove(checkpoint.ActivitySettingId);
            }
        }

        /// <summary>
        /// A position in the current template wins if that template has a property name and a
        /// non-empty span. Otherwise the first unconsumed pending candidate with the same
        /// expression is taken and marked consumed. For example, two "${Name}" uses from an earlier
        /// pass map to the first and second calls, in that order.
        /// </summary>
        private TemplateSourceCandidate ResolveTemplateSourceCandidate(string expression, int sourceStart, int sourceLength)
        {
            if (activeTemplateResolution == null) return null;
            if (!string.IsNullOrWhiteSpace(activeTemplateResolution.SourceTemplateProperty) && sourceStart >= 0 && sourceLength > 0)
            {
                return new TemplateSourceCandidate
                {
                    Expression = expression ?? string.Empty,
                    PropertyName = activeTemplateResolution.SourceTemplateProperty,
                    Start = sourceStart,
                    Length = sourceLength,
                    StructuralKey = ResolveStructuralKey(activeTemplateResolution.Template, sourceStart)
                };
            }
            if (!pendingTemplateSources.TryGetValue(activeTemplateResolution.Checkpoint.ActivitySettingId, out var candidates)) return null;
            var candidate = candidates.FirstOrDefault(item => !item.Consumed && string.Equals(item.Expression, expression ?? string.Empty, StringComparison.Ordinal));
            if (candidate != null)
            {
                candidate.Consumed = true;
            }
            return candidate;
        }

        /// <summary>
        /// Takes the first unconsumed SetID candidate whose structural key matches, ignoring case.
        /// A blank key never matches.
        /// </summary>
        private TemplateSourceCandidate TakePendingStructuralCandidate(Guid activityId, string structuralKey)
        {
            if (string.IsNullOrWhiteSpace(structuralKey) || !pendingTemplateSources.TryGetValue(activityId, out var candidates)) return null;
            var candidate = candidates.FirstOrDefault(item => !item.Consumed && string.Equals(item.Expression, "SetID", StringComparison.Ordinal) && string.Equals(item.StructuralKey, structuralKey, StringComparison.OrdinalIgnoreCase));
            if (candidate != null) candidate.Consumed = true;
            return candidate;
        }

        /// <summary>
        /// Builds "header:instance:field" for a position in pipe-delimited, line-separated text.
        /// Example: "MSH|a\rPID|x|${SetID}" with the position at '$' gives "PID:1:2". Returns empty
        /// when no '|' comes before the position on its line, or when the header is blank.
        /// </summary>
        private static string ResolveStructuralKey(string template, int sourceStart)
        {
            if (string.IsNullOrEmpty(template) || sourceStart < 0 || sourceStart >= template.Length)
            {
                return string.Empty;
            }

            // Walks back to the character after the previous CR or LF, or to 0, to find the start
            // of the line.
            int segmentStart = sourceStart;
            while (segmentStart > 0 && template[segmentStart - 1] != '\r' && template[segmentStart - 1] != '\n')
            {
                segmentStart--;
            }

            int fieldStart = template.IndexOf('|', segmentStart);
            if (fieldStart < 0 || fieldStart >= sourceStart)
            {
                return string.Empty;
            }

            string header = template.Substring(segmentStart, fieldStart - segmentStart);
            if (string.IsNullOrWhiteSpace(header))
            {
                return string.Empty;
            }

            // Counts earlier lines whose text before their first '|' equals the header, ignoring
            // case. A second "PID" line would therefore be instance 2.
            int instance = 1;
            int segmentScanStart = 0;
            while (segmentScanStart < segmentStart)
            {
                int candidateStart = segmentScanStart;
                while (candidateStart < segmentStart && (template[candidateStart] == '\r' || template[candidateStart] == '\n')) candidateStart++;
                if (candidateStart >= segmentStart) break;
                int candidateFieldStart = template.IndexOf('|', candidateStart);
                if (candidateFieldStart > candidateStart && candidateFieldStart < segmentStart && string.Equals(template.Substring(candidateStart, candidateFieldStart - candidateStart), header, StringComparison.OrdinalIgnoreCase))
                {
                    instance++;
                }
                // Jumps past the line break. A CRLF pair becomes two steps, and the leading-break
                // skip above absorbs the second one.
                int lineEnd = template.IndexOfAny(new[] { '\r', '\n' }, candidateStart);
                segmentScanStart = lineEnd < 0 ? segmentStart : lineEnd + 1;
            }

            // The field number is the count of '|' from the header pipe up to, but not including,
            // the position. The first field after the header is 1.
            int fieldNumber = 0;
            for (int scan = fieldStart; scan < sourceStart; scan++)
            {
                if (template[scan] == '|') fieldNumber++;
            }
            return CreateStructuralKey(header, instance, fieldNumber);
        }

        private static string CreateStructuralKey(string header, int instance, int field)
        {
            return $"{header}:{instance}:{field}";
        }

        /// <summary>
        /// Each contribution points back to its checkpoint through CheckpointSequence. It copies
        /// the checkpoint's source fields, variable name and label.
        /// </summary>
        private void AddContribution(WorkflowTraceProvenanceCheckpoint checkpoint, string kind, string destinationPath, string destinationValue)
        {
            provenance.Contributions.Add(new WorkflowTraceProvenanceContribution
            {
                Sequence = NextSequence(),
                CheckpointSequence = checkpoint.Sequence,
                ActivitySettingId = checkpoint.ActivitySettingId,
                Kind = kind,
                SourcePath = checkpoint.SourcePath,
                SourceValue = checkpoint.SourceValue,
                DestinationPath = destinationPath ?? string.Empty,
                DestinationValue = destinationValue ?? string.Empty,
                VariableName = checkpoint.VariableName,
                Summary = checkpoint.Label
            });
        }

        /// <summary>
        /// Returns null when the workflow has no message. The type comes from the message itself if
        /// it is a FunctionMessage, otherwise from a receiver setting, then a sender setting, then
        /// Text.
        /// </summary>
        private static WorkflowTraceMessageSnapshot CaptureCurrentMessage(WorkflowInstance workflowInstance)
        {
            var message = workflowInstance.Message;
            var settingId = workflowInstance.CurrentActivityInstance?.Id ?? workflowInstance.Id;
            var activitySetting = workflowInstance.GetTraceSetting(settingId);
            var messageType = message is DravaZo.Functions.FunctionMessage functionMessage
                ? functionMessage.MessageType
                : activitySetting is DravaZo.Functions.Settings.IReceiverSetting receiverSetting
                    ? receiverSetting.MessageType
                    : activitySetting is DravaZo.Functions.Settings.ISenderSetting senderSetting
                        ? senderSetting.MessageType
                        : DravaZo.Functions.MessageTypes.Text;
            // The direction is "inbound" only for receiver settings, and every other setting
            // counts as outbound.
            return message == null ? null : new WorkflowTraceMessageSnapshot
            {
                SettingId = settingId,
                Direction = activitySetting is DravaZo.Functions.Settings.IReceiverSetting ? "inbound" : "outbound",
                MessageType = messageType.ToString(),
                Text = message.Text ?? string.Empty
            };
        }

        /// <summary>
        /// Starts from zero, so the first number handed out is 1.
        /// </summary>
        private long NextSequence()
        {
            sequence += 1;
            return sequence;
        }

        /// <summary>
        /// State for one template resolution: the checkpoint scope it closes, the template text
        /// used for structural keys, and the substitutions gathered so far.
        /// </summary>
        private sealed class TemplateResolutionScope
        {
            internal WorkflowTraceCheckpointScope Checkpoint { get; set; }
            internal string Template { get; set; } = string.Empty;
            internal bool CaptureUnresolved { get; set; }
            internal string SourceTemplateProperty { get; set; } = string.Empty;
            internal List<TemplateSubstitution> Substitutions { get; } = new List<TemplateSubstitution>();
        }

        private sealed class TemplateSubstitution
        {
            internal string Expression { get; set; } = string.Empty;
            internal string Value { get; set; } = string.Empty;
            internal string DestinationPath { get; set; } = string.Empty;
            internal int DestinationStart { get; set; }
            internal int DestinationLength { get; set; }
            internal string SourceTemplateProperty { get; set; } = string.Empty;
            /// <summary>
            /// A start of -1 means no source position is known. Such substitutions are not kept as
            /// candidates.
            /// </summary>
            internal int SourceTemplateStart { get; set; } = -1;
            internal int SourceTemplateLength { get; set; }
            internal string Summary { get; set; } = string.Empty;
            internal bool Resolved { get; set; }
        }

        /// <summary>
        /// A source position kept between passes. Consumed stops one candidate from being matched
        /// twice.
        /// </summary>
        private sealed class TemplateSourceCandidate
        {
            internal string Expression { get; set; } = string.Empty;
            internal string PropertyName { get; set; } = string.Empty;
            internal int Start { get; set; } = -1;
            internal int Length { get; set; }
            internal string StructuralKey { get; set; } = string.Empty;
            internal bool Consumed { get; set; }
        }
    }

    /// <summary>
    /// Data held between BeginCheckpoint and CompleteCheckpoint. RecordConditionCheck may change it
    /// while it is open.
    /// </summary>
    internal sealed class WorkflowTraceCheckpointScope
    {
        internal Guid ActivitySettingId { get; set; }
        internal Guid ComponentSettingId { get; set; }
        internal int ActionIndex { get; set; }
        internal string Kind { get; set; } = string.Empty;
        internal string Label { get; set; } = string.Empty;
        internal string SourcePath { get; set; } = string.Empty;
        internal string SourceValue { get; set; } = string.Empty;
        internal WorkflowTraceMessageSnapshot BeforeMessage { get; set; }
        /// <summary>
        /// BeginCheckpoint always assigns this property, so the default case-insensitive dictionary
        /// applies only to scopes built elsewhere.
        /// </summary>
        internal Dictionary<string, string> VariablesBefore { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal bool ConditionEvaluationCaptured { get; set; }
        internal List<WorkflowTraceConditionCheck> ConditionChecks { get; set; } = new List<WorkflowTraceConditionCheck>();
    }
}
