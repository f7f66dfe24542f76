/*
 * Runs a setting's ordered list of transformer actions against a workflow instance, interpreting
 * conditional blocks and For Each/Next loops along the way. Prepare calls each action's Prepare
 * once. FunctionTransform first calls PrepareItteration on every action. It then steps through the
 * list with an index that jumps back on Next and forward past a finished loop. ConditionResults is
 * a stack of the enclosing conditions, and an action runs only when the stack is empty or its top
 * is true. The index is written back through the ref parameter so GetTransformerThatErrored can
 * name the action that threw.
 */
using DravaZo.Execution;
using DravaZo.Functions.Settings;
using System.Collections.Generic;

namespace DravaZo.Functions.Transformers
{
    public class Default : Transformer
    {
        /// <summary>
        /// Last index reached by FunctionTransform; it keeps its value after an exception so the
        /// error message can point at the failing action.
        /// </summary>
        private int i = 0;

        /// <summary>
        /// Keeps track if the conditions are met for each transformer
        /// </summary>
        Stack<bool> ConditionResults = new Stack<bool>();
       
      
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            FunctionPrepareShared(workflowInstance, Setting);
        }

        /// <summary>
        /// Actions that the trace context marks for simulation are not prepared.
        /// </summary>
        public static void FunctionPrepareShared(WorkflowInstance workflowInstance, ITransformerSetting setting)
        {
            if (setting.Transformers != null)
            {
                for (int i = 0; i < setting.Transformers.Count; i++)
                {
                    if (workflowInstance.ShouldSimulateTraceTransformerAction(setting, i))
                    {
                        continue;
                    }

                    setting.Transformers[i].Prepare(workflowInstance);
                }
            }
        }

        /// <summary>
        /// Reports a 1-based position, so index 2 gives "'Description' at position 3". An
        /// out-of-range index still gives a position but no description.
        /// </summary>
        public string GetTransformerThatErrored()
        {
            ITransformerAction transformerAction = Setting.Transformers != null && i >= 0 && i < Setting.Transformers.Count ? Setting.Transformers[i] : null;
            return transformerAction != null ? "'" + transformerAction.Description + "' at position " + (i + 1) : "Unknown Transformer at position " + (i + 1);
        }


        protected override void FunctionTransform(WorkflowInstance workflowInstance)
        {
            // Cleared on each call so entries left from an earlier run, such as one that threw
            // inside a block, do not gate this one.
            ConditionResults.Clear();
            FunctionTransform(workflowInstance, Setting, ref i, ConditionResults);

        }

        public static void FunctionTransform(WorkflowInstance workflowInstance, ITransformerSetting Setting, ref int i, Stack<bool> ConditionResults)
        {
            if (Setting.Transformers != null)
            {
                // First pass: every action gets PrepareItteration before any action runs. In a
                // simulation-only trace, simulated actions are skipped.
                for (int index = 0; index < Setting.Transformers.Count; index++)
                {
                    workflowInstance.CheckTraceExecution();

                    if (workflowInstance.IsSimulationOnlyTrace && workflowInstance.ShouldSimulateTraceTransformerAction(Setting, index))
                    {
                        continue;
                    }

                    Setting.Transformers[index].PrepareItteration(workflowInstance);
                }
                i = 0;
                for (; i < Setting.Transformers.Count; i++)
                {
                    workflowInstance.CheckTraceExecution();

                    ITransformerAction transformer = Setting.Transformers[i];
                    // End pops the innermost condition whether or not its block ran; an End with
                    // nothing open is ignored.
                    if (transformer is EndConditionalTransformerAction)
                    {
                        if (ConditionResults.Count > 0)
                        {
                            ConditionResults.Pop();
                        }
                    }

                    else if (ConditionResults.Count == 0 || ConditionResults.Peek())
                    {
                        // Reached only when no condition is open or the innermost one is true.
                        WorkflowTraceCheckpointScope provenanceCheckpoint = null;
                        if (workflowInstance.IsCapturingTraceProvenance)
                        {
                            // The source value is evaluated for provenance only when actions
                            // really run; simulation-only traces record an empty result.
                            string executionResult = !workflowInstance.IsSimulationOnlyTrace && transformer is TransformerAction fromTransformer
                                ? fromTransformer.GetTheFromValue(workflowInstance)
                                : string.Empty;
                            provenanceCheckpoint = workflowInstance.BeginTraceProvenanceCheckpoint(
                                Setting.Id,
                                "transformer",
                                GetTraceProvenanceLabel(transformer),
                                i + 1,
                                transformer.FromPath,
                                executionResult);
                        }

                        try
                        {
                            // A trace-handled action is recorded as simulated and skips the stack
                            // and loop bookkeeping below.
                            if (workflowInstance.TryHandleTraceTransformerAction(Setting, i, transformer))
                            {
                                workflowInstance.CompleteTraceProvenanceCheckpoint(provenanceCheckpoint, "simulated", string.Empty, transformer);
                                continue;
                            }
                            else
                            {
                                transformer.Process(workflowInstance);
                                // In simulation-only traces, the message and response text lengths
                                // are checked against the runtime policy after each action.
                                if (workflowInstance.IsSimulationOnlyTrace)
                                {
                                    WorkflowTraceRuntimePolicyContext.CheckTextLength(workflowInstance.Message?.Text?.Length ?? 0);
                                    WorkflowTraceRuntimePolicyContext.CheckTextLength(workflowInstance.ResponseMessage?.Text?.Length ?? 0);
                                }
                                workflowInstance.CompleteTraceProvenanceCheckpoint(provenanceCheckpoint, "completed", string.Empty, transformer);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // The checkpoint is closed as failed before the exception goes on to
                            // Transform's error handling.
                            workflowInstance.CompleteTraceProvenanceCheckpoint(provenanceCheckpoint, "failed", ex.Message, transformer);
                            throw;
                        }

                        if (transformer is BeginConditionalTransformerAction)
                        {
                            // The condition's result becomes the innermost gate for the actions
                            // that follow, until its End.
                            ConditionResults.Push(((BeginConditionalTransformerAction)transformer).ConditionResult);
                        }
                        else if (transformer is NextTransformerAction)
                        {
                            if (((NextTransformerAction)transformer).ForEachLocation == -1)
                            {
                                throw new System.Exception("Additional 'Next' transformer found without a corresponding 'For Each'");
                            }
                            // Set to one before the For Each so the loop increment lands on the
                            // For Each, which then runs again.
                            i = ((NextTransformerAction)transformer).ForEachLocation - 1;
                        }
                        else if (transformer is ForEachTransformerAction)
                        {
                            ForEachTransformerAction forEachTransformerAction = transformer as ForEachTransformerAction;

                            // NextLocation 0 means the matching Next has not been found yet; it is
                            // looked up once and stored on the action.
                            if (forEachTransformerAction.NextLocation == 0)
                            {
                                FindLocationOfNext(i, forEachTransformerAction, Setting);
                            }
                            // An Iterator of -1 or less ends the loop. The index jumps to the Next
                            // so the increment moves past it, and the run stops if that Next is
                            // the last action.
                            if (forEachTransformerAction.Iterator <= -1)
                            {
                                if (forEachTransformerAction.NextLocation + 1 >= Setting.Transformers.Count)
                                {
                                    break;
                                }
                                i = forEachTransformerAction.NextLocation;
                            }
                        }
                    }
                    else
                    {
                        // A Begin Conditional inside a skipped block pushes false so its End still
                        // has an entry to pop. Example: If(false), If, Set, End, End, Set pushes
                        // false twice, skips the first Set, pops twice, then runs the last Set.
                        if (transformer is BeginConditionalTransformerAction)
                        {
                            ConditionResults.Push(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Labels variable and mapping actions by what they set, using "source" or "destination"
        /// for blank paths. Other actions use their description, or their type name if that is
        /// null.
        /// </summary>
        private static string GetTraceProvenanceLabel(ITransformerAction transformer)
        {
            if (transformer is CreateVariableTransformerAction variableTransformer)
            {
                return !string.IsNullOrWhiteSpace(variableTransformer.VariableName)
                    ? $"Set variable {variableTransformer.VariableName}"
                    : "Set variable";
            }

            if (transformer is CreateMappingTransformerAction mappingTransformer)
            {
                var leftName = string.IsNullOrWhiteSpace(mappingTransformer.FromPath) ? "source" : mappingTransformer.FromPath;
                var rightName = string.IsNullOrWhiteSpace(mappingTransformer.ToPath) ? "destination" : mappingTransformer.ToPath;
                return $"Map {leftName} → {rightName}";
            }

            return transformer.Description ?? transformer.GetType().Name;
        }




        /// <summary>
        /// Scans forward from the For Each at i, counting nested For Each actions. Each Next closes
        /// the innermost open one, and the first Next met with the count at zero is the match.
        /// Example: For Each at 0, For Each at 1, Next at 2, Next at 3 gives count 1 at index 1,
        /// back to 0 at index 2, and a match at 3. The two actions are then linked, each storing
        /// the other's index.
        /// </summary>
        private static void FindLocationOfNext(int i, ForEachTransformerAction forEachTransformerAction, ITransformerSetting Setting)
        {
            int lookForNumberOfForEachTransformers = 0;
            if (i + 1 < Setting.Transformers.Count)
            {
                for (int x = i + 1; x < Setting.Transformers.Count; x++)
                {
                    if (Setting.Transformers[x] is ForEachTransformerAction)
                    {
                        lookForNumberOfForEachTransformers++;
                    }
                    if (Setting.Transformers[x] is NextTransformerAction)
                    {
                        if (lookForNumberOfForEachTransformers == 0)
                        {
                            forEachTransformerAction.NextLocation = x;
                            ((NextTransformerAction)Setting.Transformers[x]).ForEachLocation = i;
                            break;
                        }
                        else
                        {
                            lookForNumberOfForEachTransformers--;
                        }
                    }
                }
            }
            // A real match always lies after i, so NextLocation can only still be 0 when none was
            // found.
            if (forEachTransformerAction.NextLocation == 0)
            {
                throw new System.Exception("Could not find the corresponding 'Next' transformer to the ForEach transformer.");
            }
        }
    }
}
