/*
 * Holds the policy and budgets for one trace run of a workflow and decides, step by step, whether
 * each sender call or transformer action is simulated, blocked, left to the installed runtime, or
 * run as restricted code. A run creates one instance and makes it ambient with EnterExecution so
 * the static guards can find it. Callers then ask ShouldSimulate or
 * ShouldSimulateTransformerAction and invoke TryHandleSender or TryHandleTransformerAction: true
 * means the step was consumed here, false hands it back to the runtime. Handled steps are appended
 * to CapturedSideEffects and code steps to RestrictedCodeOutcomes, with optional payload text cut
 * to per-text, per-call and per-run character budgets. In simulation-only mode CheckExecution,
 * called from the decision methods, also enforces cancellation, a step count and a wall-clock
 * limit.
 */
using IntegrationHost.Types;
using DravaZo.Functions;
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Integrations;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace DravaZo.Execution
{
    /// <summary>
    /// Counters, budgets and lists are updated in place with no locking, and they accumulate over
    /// the whole lifetime of the instance.
    /// </summary>
    internal sealed class WorkflowTraceRuntimePolicyContext
    {
        /// <summary>
        /// Cap on any single captured text. CheckTextLength applies the same limit to lengths
        /// reported by other code during simulation-only runs.
        /// </summary>
        internal const int MaxTextCharacters = 262144;
        /// <summary>
        /// One budget shared by everything captured for a single sender call, so two full
        /// 262144-character texts exhaust it.
        /// </summary>
        private const int MaxCapturedCharactersPerInvocation = 524288;
        /// <summary>
        /// Run-wide budget tracked in capturedPayloadCharacters. Once it is spent, later captures
        /// come back empty and are marked truncated whenever their source text was non-empty.
        /// </summary>
        private const int MaxCapturedCharactersPerExecution = 1048576;
        private const int MaxCapturedParametersPerInvocation = 128;
        /// <summary>
        /// Caps the payload-bearing sender calls and, separately, the restricted code steps per
        /// run. CaptureText also receives this value as the length cap for database parameter
        /// names.
        /// </summary>
        private const int MaxCapturedInvocations = 256;
        /// <summary>
        /// The ambient value flows into async continuations started inside an EnterExecution scope.
        /// This lets the static checks find the active run without it being passed in.
        /// </summary>
        private static readonly AsyncLocal<WorkflowTraceRuntimePolicyContext> current = new AsyncLocal<WorkflowTraceRuntimePolicyContext>();
        private readonly WorkflowTraceSimulationPolicy policy;
        private readonly CancellationToken cancellationToken;
        /// <summary>
        /// Incremented only by CheckExecution, and only in simulation-only mode.
        /// </summary>
        private int executionSteps;
        private int capturedPayloadCharacters;
        private int capturedPayloadInvocations;
        private readonly IWorkflowTraceRestrictedCodeExecutor restrictedCodeExecutor;
        /// <summary>
        /// Running total of the names reported as unavailable by ExecuteRestrictedCode, capped at
        /// 512 per run.
        /// </summary>
        private int unavailableVariableNames;
        /// <summary>
        /// Started at construction, not at EnterExecution, so the 10-second limit also counts any
        /// time between creating the context and running it.
        /// </summary>
        private readonly Stopwatch executionTime = Stopwatch.StartNew();
        /// <summary>
        /// Per-setting call counts that give TryHandleSender its 1-based invocation index.
        /// </summary>
        private readonly Dictionary<Guid, int> invocationCounts = new Dictionary<Guid, int>();
        private readonly List<WorkflowTraceCapturedSideEffect> capturedSideEffects = new List<WorkflowTraceCapturedSideEffect>();
        private readonly List<WorkflowTraceRestrictedCodeOutcome> restrictedCodeOutcomes =
            new List<WorkflowTraceRestrictedCodeOutcome>();

        internal WorkflowTraceRuntimePolicyContext(
            WorkflowTraceSimulationPolicy policy,
            CancellationToken cancellationToken = default(CancellationToken),
            IWorkflowTraceRestrictedCodeExecutor restrictedCodeExecutor = null)
        {
            // A null policy becomes a default one, so this.policy is never null afterwards.
            this.policy = policy ?? new WorkflowTraceSimulationPolicy();
            this.cancellationToken = cancellationToken;
            this.restrictedCodeExecutor = restrictedCodeExecutor;
            EnforceSimulationOnly = this.policy.EnforceSimulationOnly;
            if (EnforceSimulationOnly)
            {
                // Simulation-only mode requires scripted side effects and a non-null list whose
                // entries are all non-null and marked Simulate. An empty list passes this check,
                // but it leaves every non-code sender without an entry, so each such call is
                // rejected later.
                if (!this.policy.RequireScriptedExternalSideEffects ||
                    this.policy.Activities == null ||
                    this.policy.Activities.Any(item =>
                        item == null ||
                        item.Disposition != WorkflowTraceActivityDisposition.Simulate))
                {
                    throw new WorkflowTracePolicyException("This trace permits only explicit simulation policies.");
                }

                // Rebuilds the policy from fresh copies of each entry and its variable-change
                // dictionary, with the disposition pinned to Simulate. Later changes the caller
                // makes to the original entry objects or dictionaries therefore do not reach this
                // run.
                this.policy = new WorkflowTraceSimulationPolicy
                {
                    EnforceSimulationOnly = true,
                    RequireScriptedExternalSideEffects = true,
                    CapturePayloads = this.policy.CapturePayloads,
                    Activities = this.policy.Activities.Select(item => new WorkflowTraceActivityPolicy
                    {
                        SettingId = item.SettingId,
                        InvocationIndex = item.InvocationIndex,
                        ActivityFingerprint = item.ActivityFingerprint,
                        Disposition = WorkflowTraceActivityDisposition.Simulate,
                        ScriptedResponseText = item.ScriptedResponseText,
                        ScriptedResponseBase64 = item.ScriptedResponseBase64,
                        ScriptedResponseCaptureState = item.ScriptedResponseCaptureState,
                        ScriptedError = item.ScriptedError,
                        ScriptedVariableChanges = new Dictionary<string, string>(
                            item.ScriptedVariableChanges ?? new Dictionary<string, string>())
                    }).ToList()
                };
            }
        }

        internal bool EnforceSimulationOnly { get; }

        /// <summary>
        /// False outside any EnterExecution scope.
        /// </summary>
        internal static bool IsSimulationOnlyExecution =>
            current.Value?.EnforceSimulationOnly == true;

        /// <summary>
        /// Makes this context ambient and returns a scope that restores whatever was ambient
        /// before. Scopes must be disposed in reverse order of entry, because each one restores
        /// only its own saved value.
        /// </summary>
        internal IDisposable EnterExecution()
        {
            var previous = current.Value;
            current.Value = this;
            return new ExecutionScope(previous);
        }

        private sealed class ExecutionScope : IDisposable
        {
            private readonly WorkflowTraceRuntimePolicyContext previous;

            internal ExecutionScope(WorkflowTraceRuntimePolicyContext previous)
            {
                this.previous = previous;
            }

            public void Dispose()
            {
                current.Value = previous;
            }
        }

        /// <summary>
        /// Throws only when the ambient context enforces simulation-only. It does nothing outside a
        /// scope or in other modes.
        /// </summary>
        internal static void RejectExternalAccess(string operation)
        {
            if (IsSimulationOnlyExecution)
            {
                throw new WorkflowTracePolicyException(
                    "This simulated trace cannot access " + operation + ".");
            }
        }

        /// <summary>
        /// For example, 262144 passes and 262145 throws.
        /// </summary>
        internal static void CheckTextLength(long length)
        {
            if (IsSimulationOnlyExecution && length > MaxTextCharacters)
            {
                throw new WorkflowTracePolicyException(
                    "The simulated trace exceeded its text limit.");
            }
        }

        /// <summary>
        /// Each call in simulation-only mode charges one step; the 10001st call fails, as does any
        /// call made more than 10 seconds after construction. Cancellation is checked first, so a
        /// cancelled run surfaces OperationCanceledException rather than the limit error. Other
        /// modes skip both checks.
        /// </summary>
        internal void CheckExecution()
        {
            if (!EnforceSimulationOnly)
            {
                return;
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (++executionSteps > 10000 ||
                executionTime.Elapsed > TimeSpan.FromSeconds(10))
            {
                throw new WorkflowTracePolicyException(
                    "The simulated trace exceeded its execution limit.");
            }
        }

        /// <summary>
        /// Exposes the live list, so holders of this reference also see entries added later.
        /// </summary>
        internal IReadOnlyList<WorkflowTraceCapturedSideEffect> CapturedSideEffects => capturedSideEffects;

        /// <summary>
        /// Answers without charging a step. A code sender counts as simulated unless an entry with
        /// invocation index exactly 0 exists for it; in that case, and for every other sender, any
        /// Simulate entry for the setting id suffices, whatever its index.
        /// </summary>
        internal bool ShouldSimulate(ISenderSetting setting)
        {
            if (setting == null)
            {
                return false;
            }

            if (setting is ICodeSenderSetting &&
                FindPolicy(setting.Id, 0) == null)
            {
                return true;
            }

            return policy.Activities?.Any(item =>
                item != null &&
                item.SettingId == setting.Id &&
                item.Disposition == WorkflowTraceActivityDisposition.Simulate) == true;
        }

        /// <summary>
        /// Transformer entries use a 1-based action index, so action 0 matches entries with
        /// InvocationIndex 1. Unlike sender lookup, index 0 is not a wildcard here.
        /// </summary>
        internal bool ShouldSimulateTransformerAction(ITransformerSetting setting, int actionIndex)
        {
            CheckExecution();
            var policy = FindPolicy(setting?.Id ?? Guid.Empty, actionIndex + 1);
            var simulated = policy?.Disposition == WorkflowTraceActivityDisposition.Simulate;
            var action = setting?.Transformers?[actionIndex];
            // A code action with no entry is reported as simulated, because
            // TryHandleTransformerAction runs it as restricted code.
            if (action is CodeTransformerAction &&
                FindPolicy(setting?.Id ?? Guid.Empty, actionIndex + 1) == null)
            {
                return true;
            }
            // In simulation-only mode every entry is Simulate and code actions have already
            // returned, so this rejects custom and notification actions that have no entry.
            if (EnforceSimulationOnly && !simulated &&
                (action is CodeTransformerAction ||
                 action is CustomTransformerAction ||
                 action is NotificationTransformerAction))
            {
                throw new WorkflowTracePolicyException(
                    "This transformer requires an explicit simulation policy before preparation.");
            }
            // Outside simulation-only mode, a missing or non-Simulate entry returns false.
            return simulated;
        }

        /// <summary>
        /// Returns true when the action was consumed here and false when the installed runtime
        /// should run it. Blocked, unspecified or unknown dispositions throw instead.
        /// </summary>
        internal bool TryHandleTransformerAction(
            ITransformerSetting setting,
            int actionIndex,
            ITransformerAction action,
            WorkflowInstance workflowInstance)
        {
            CheckExecution();
            var policy = FindPolicy(setting?.Id ?? Guid.Empty, actionIndex + 1);
            // A code action with no entry or a Simulate entry runs as restricted code. On this
            // path the entry's scripted variable changes and error are not applied, and only a
            // restricted code outcome is recorded, not a captured side effect.
            if (action is CodeTransformerAction codeAction &&
                (policy == null || policy.Disposition == WorkflowTraceActivityDisposition.Simulate))
            {
                ExecuteRestrictedCode(new WorkflowTraceRestrictedCodeStep
                {
                    ActivitySettingId = workflowInstance.CurrentActivityInstance.Id,
                    ComponentSettingId = setting.Id,
                    ActionIndex = actionIndex + 1,
                    TraceStepId = codeAction.TraceStepId,
                    RuntimeCode = codeAction.Code,
                    TraceCode = codeAction.TraceCode,
                    DeclaredVariables = codeAction.VariableNames ?? new List<string>()
                }, workflowInstance);
                return true;
            }
            // With no entry, custom and notification actions fail when scripted side effects are
            // required; otherwise the runtime runs them.
            if (policy == null)
            {
                if ((action is NotificationTransformerAction ||
                    action is CustomTransformerAction ||
                    action is CodeTransformerAction) &&
                    this.policy.RequireScriptedExternalSideEffects)
                {
                    throw new WorkflowTracePolicyException(
                        "Transformer action '" + (action?.Description ?? action?.GetType().Name) +
                        "' requires an explicit trace disposition.");
                }
                return false;
            }
            // Here Unspecified is treated like Block, whereas TryHandleSender treats Unspecified
            // like a missing entry.
            if (policy.Disposition == WorkflowTraceActivityDisposition.Block ||
                policy.Disposition == WorkflowTraceActivityDisposition.Unspecified)
            {
                throw new WorkflowTracePolicyException(
                    "Transformer action '" + (action?.Description ?? action?.GetType().Name) + "' is blocked by the trace policy.");
            }
            // Dispositions run by the runtime are still recorded so that the trace lists them;
            // returning false then hands the action back.
            if (policy.Disposition == WorkflowTraceActivityDisposition.RunForReal ||
                policy.Disposition == WorkflowTraceActivityDisposition.RunLocally)
            {
                capturedSideEffects.Add(CreateTransformerCapture(setting, actionIndex, policy.Disposition, action, "executed by the installed runtime"));
                return false;
            }
            // Any disposition value other than the five handled above ends here.
            if (policy.Disposition != WorkflowTraceActivityDisposition.Simulate)
            {
                throw new WorkflowTracePolicyException(
                    "Transformer action '" + (action?.Description ?? action?.GetType().Name) + "' has an unsupported trace disposition.");
            }
            // Changes are written in dictionary enumeration order, and a null value is stored as
            // an empty string.
            foreach (var change in policy.ScriptedVariableChanges ?? new Dictionary<string, string>())
            {
                workflowInstance.SetVariable(change.Key, change.Value ?? string.Empty);
            }
            capturedSideEffects.Add(CreateTransformerCapture(
                setting, actionIndex, WorkflowTraceActivityDisposition.Simulate, action, "simulated"));
            var traceContext = workflowInstance.ExecutionTraceContext;
            if (traceContext?.IsEnabled(WorkflowExecutionTraceLevel.Normal) == true)
            {
                traceContext.Record(
                    WorkflowExecutionTraceLevel.Normal,
                    SendReceiveManager.CreateExecutionRequest(setting, WorkflowExecutionDirection.Outbound),
                    workflowInstance,
                    "transformer.completed",
                    "simulated",
                    action?.Description ?? action?.GetType().Name ?? string.Empty);
            }
            // The scripted error is raised last, after the variables, capture and trace record. A
            // failing simulated action therefore still appears in the trace, while its caller sees
            // an ordinary InvalidOperationException.
            if (!string.IsNullOrWhiteSpace(policy.ScriptedError))
            {
                throw new InvalidOperationException(policy.ScriptedError);
            }
            return true;
        }

        /// <summary>
        /// Follows the same return convention as TryHandleTransformerAction. The invocation index
        /// is consumed before any policy check, so calls that later throw still advance it.
        /// </summary>
        internal bool TryHandleSender(ISenderSetting setting, WorkflowInstance workflowInstance)
        {
            CheckExecution();
            if (setting == null)
            {
                throw new ArgumentNullException(nameof(setting));
            }
            // The first call for a setting gets 1, the second gets 2, and so on.
            var invocationIndex = NextInvocationIndex(setting.Id);
            // An entry matches this exact index or index 0 as a wildcard, and the first match in
            // list order wins. On the second call with entries [index 0 Block, index 2 Simulate],
            // the Block entry applies and the call throws.
            var policy = this.policy.Activities?.FirstOrDefault(item =>
                item != null &&
                item.SettingId == setting.Id &&
                (item.InvocationIndex == invocationIndex || item.InvocationIndex == 0));
            // The setting id serves as activity, component and step id. ActionIndex stays 0, which
            // ExecuteRestrictedCode uses to recognise a sender step.
            if (setting is CodeSenderSetting codeSetting &&
                (policy == null || policy.Disposition == WorkflowTraceActivityDisposition.Simulate))
            {
                var codeOutcome = ExecuteRestrictedCode(new WorkflowTraceRestrictedCodeStep
                {
                    ActivitySettingId = setting.Id,
                    ComponentSettingId = setting.Id,
                    TraceStepId = setting.Id,
                    RuntimeCode = codeSetting.Code,
                    TraceCode = codeSetting.TraceCode,
                    DeclaredVariables = codeSetting.VariableNames ?? new List<string>()
                }, workflowInstance);
                var codeCapture = CreateCapture(
                    setting,
                    invocationIndex,
                    WorkflowTraceActivityDisposition.Simulate,
                    workflowInstance,
                    codeOutcome.Skipped ? "code skipped" : "restricted code");
                // A payload is built only for code that actually ran, and only while fewer than
                // 256 payloads have been taken this run. Request and response text share one
                // 524288-character budget.
                if (this.policy.CapturePayloads &&
                    !codeOutcome.Skipped &&
                    capturedPayloadInvocations < MaxCapturedInvocations)
                {
                    capturedPayloadInvocations++;
                    var remainingInvocationCharacters = MaxCapturedCharactersPerInvocation;
                    codeCapture.Payload = new WorkflowTraceInvocationPayload
                    {
                        RequestMessageType = (int)setting.MessageType,
                        RequestText = CaptureText(
                            workflowInstance.Message?.Text,
                            ref remainingInvocationCharacters,
                            MaxTextCharacters,
                            out var requestTruncated),
                        RequestTruncated = requestTruncated,
                        ResponseCaptured = workflowInstance.CurrentActivityInstance.ResponseMessage != null,
                        ResponseMessageType = workflowInstance.CurrentActivityInstance.ResponseMessage is FunctionMessage fm ? (int)fm.MessageType : 0,
                        ResponseText = CaptureText(
                            workflowInstance.CurrentActivityInstance.ResponseMessage?.Text,
                            ref remainingInvocationCharacters,
                            MaxTextCharacters,
                            out var responseTruncated),
                        ResponseTruncated = responseTruncated
                    };
                }
                // Distinguishes a payload lost to the invocation cap from payload capture being
                // switched off.
                codeCapture.PayloadOmittedByLimit =
                    this.policy.CapturePayloads &&
                    !codeOutcome.Skipped &&
                    codeCapture.Payload == null;
                capturedSideEffects.Add(codeCapture);
                return true;
            }

            // Unspecified behaves like a missing entry: it fails when scripted side effects are
            // required and otherwise leads to a real run.
            if (policy == null || policy.Disposition == WorkflowTraceActivityDisposition.Unspecified)
            {
                if (this.policy.RequireScriptedExternalSideEffects)
                {
                    throw new WorkflowTracePolicyException(
                        "Activity '" + setting.Name + "' requires an explicit trace disposition.");
                }
                return false;
            }
            if (policy.Disposition == WorkflowTraceActivityDisposition.Block)
            {
                throw new WorkflowTracePolicyException(
                    "Activity '" + setting.Name + "' is blocked by the trace policy.");
            }
            if (policy.Disposition == WorkflowTraceActivityDisposition.RunForReal ||
                policy.Disposition == WorkflowTraceActivityDisposition.RunLocally)
            {
                capturedSideEffects.Add(CreateCapture(
                    setting,
                    invocationIndex,
                    policy.Disposition,
                    workflowInstance,
                    "executed by the installed runtime"));
                return false;
            }
            if (policy.Disposition != WorkflowTraceActivityDisposition.Simulate)
            {
                throw new WorkflowTracePolicyException(
                    "Activity '" + setting.Name + "' has an unsupported trace disposition.");
            }
            // From here on the call is simulated. The request object only tags the trace records.
            var executionRequest = SendReceiveManager.CreateExecutionRequest(
                setting,
                WorkflowExecutionDirection.Outbound);
            var traceContext = workflowInstance.ExecutionTraceContext;
            if (traceContext?.IsEnabled(WorkflowExecutionTraceLevel.Normal) == true)
            {
                traceContext.Record(
                    WorkflowExecutionTraceLevel.Normal,
                    executionRequest,
                    workflowInstance,
                    "outbound.intent",
                    "simulated",
                    setting.Name ?? string.Empty);
            }
            // One budget covers this call's request text, then the parameter names and values,
            // then the response text, in that order, so later items are cut first.
            var remainingCharacters = MaxCapturedCharactersPerInvocation;
            WorkflowTraceInvocationPayload payload = null;
            // The invocation counter rises when the payload is created, before any text is
            // captured into it.
            if (this.policy.CapturePayloads &&
                capturedPayloadInvocations < MaxCapturedInvocations)
            {
                capturedPayloadInvocations++;
                payload = new WorkflowTraceInvocationPayload
                {
                    RequestMessageType = (int)((workflowInstance.Message as FunctionMessage)?.MessageType ?? setting.MessageType),
                    RequestText = CaptureText(
                        workflowInstance.Message?.Text,
                        ref remainingCharacters,
                        MaxTextCharacters,
                        out var requestTruncated),
                    RequestTruncated = requestTruncated
                };
            }
            // Parameter values are resolved in simulation-only mode even when no payload is kept,
            // so any exception thrown by resolution propagates from here. Each parameter also
            // charges one execution step.
            if (setting is IDatabaseSenderSetting databaseSetting &&
                (EnforceSimulationOnly || this.policy.CapturePayloads))
            {
                foreach (var parameter in databaseSetting.Parameters ?? new List<DatabaseSettingParameter>())
                {
                    CheckExecution();
                    var parameterValue = DatabaseSender.ResolveParameterValue(workflowInstance, parameter);
                    // Nullness is read before CaptureText turns null into an empty string.
                    var valueIsNull = parameterValue == null;
                    if (payload != null)
                    {
                        // Parameters beyond the 128th are still resolved but are not recorded.
                        if (payload.Parameters.Count >= MaxCapturedParametersPerInvocation)
                        {
                            payload.ParametersTruncated = true;
                            continue;
                        }
                        // The name is cut to MaxCapturedInvocations, that is 256 characters, and
                        // the value to 262144, both within the call budget.
                        var name = CaptureText(
                            DatabaseSender.NormalizeParameterName(databaseSetting.DataProvider, parameter.Name),
                            ref remainingCharacters,
                            MaxCapturedInvocations,
                            out var nameTruncated);
                        parameterValue = CaptureText(
                            parameterValue,
                            ref remainingCharacters,
                            MaxTextCharacters,
                            out var valueTruncated);
                        payload.Parameters.Add(new WorkflowTraceParameterValue
                        {
                            Name = name,
                            Value = parameterValue,
                            IsNull = valueIsNull,
                            IsTruncated = nameTruncated || valueTruncated
                        });
                    }
                }
            }

            // Variable changes are written before the capture state is validated, so a call
            // rejected just below still leaves them on the instance.
            foreach (var change in policy.ScriptedVariableChanges ?? new Dictionary<string, string>())
            {
                workflowInstance.SetVariable(change.Key, change.Value ?? string.Empty);
            }
            // Simulation-only runs must state Captured or NotCaptured. In other modes Unspecified
            // also enables the template fallback below.
            if (EnforceSimulationOnly &&
                policy.ScriptedResponseCaptureState == WorkflowTraceScriptedResponseCaptureState.Unspecified)
            {
                throw new WorkflowTracePolicyException(
                    "This trace requires an explicit synthetic response capture choice.");
            }
            // Rejects enum values outside the three declared states.
            if (policy.ScriptedResponseCaptureState != WorkflowTraceScriptedResponseCaptureState.Unspecified &&
                policy.ScriptedResponseCaptureState != WorkflowTraceScriptedResponseCaptureState.Captured &&
                policy.ScriptedResponseCaptureState != WorkflowTraceScriptedResponseCaptureState.NotCaptured)
            {
                throw new WorkflowTracePolicyException(
                    "Activity '" + setting.Name + "' has an unsupported scripted response capture state.");
            }

            var senderWithResponse = setting as ISenderWithResponseSetting;
            // A response is expected only from senders that have one and do not mark it
            // unavailable. For every other sender responseText stays empty and no response message
            // is built.
            var responseExpected = senderWithResponse != null && !senderWithResponse.ResponseNotAvailable;
            var notCaptured = responseExpected &&
                policy.ScriptedResponseCaptureState == WorkflowTraceScriptedResponseCaptureState.NotCaptured;
            var responseText = string.Empty;
            if (responseExpected && !notCaptured)
            {
                // Precedence is the scripted text first, then the Base64 form decoded as UTF-8 if
                // the text is empty, then, only when the state is Unspecified, the sender's
                // template with variables substituted. Invalid Base64 makes
                // Convert.FromBase64String throw FormatException.
                responseText = policy.ScriptedResponseText ?? string.Empty;
                if (string.IsNullOrEmpty(responseText) && !string.IsNullOrEmpty(policy.ScriptedResponseBase64))
                {
                    responseText = Encoding.UTF8.GetString(Convert.FromBase64String(policy.ScriptedResponseBase64));
                }
                if (policy.ScriptedResponseCaptureState == WorkflowTraceScriptedResponseCaptureState.Unspecified &&
                    string.IsNullOrEmpty(responseText) &&
                    !string.IsNullOrEmpty(senderWithResponse.ResponseMessageTemplate))
                {
                    responseText = workflowInstance.ProcessVariables(senderWithResponse.ResponseMessageTemplate);
                }
            }
            // Senders without a response use Text. Otherwise the separate response type is used
            // only when DifferentResponseMessageType is set, else the request type.
            var responseMessageType = senderWithResponse == null
                ? MessageTypes.Text
                : (senderWithResponse.DifferentResponseMessageType ? senderWithResponse.ResponseMessageType : setting.MessageType);
            IMessage responseMessage = null;
            // An empty response text yields a null message, and ApplyTraceSenderOutputs receives
            // that null.
            if (!string.IsNullOrEmpty(responseText))
            {
                responseMessage = FunctionHelpers.GetFunctionMessage(
                    responseText,
                    responseMessageType,
                    setting.MessageTypeOptions);
            }
            workflowInstance.ApplyTraceSenderOutputs(setting.Id, workflowInstance.Message, responseMessage);
            // ResponseText prefers the built message's text over the raw string, and it draws on
            // whatever budget the request and parameters left.
            if (payload != null)
            {
                payload.ResponseMessageType = (int)responseMessageType;
                payload.ResponseCaptured = responseExpected && !notCaptured;
                payload.ResponseText = CaptureText(
                    responseMessage?.Text ?? responseText,
                    ref remainingCharacters,
                    MaxTextCharacters,
                    out var responseTextTruncated);
                payload.ResponseTruncated = responseTextTruncated;
            }
            var outcome = string.IsNullOrWhiteSpace(policy.ScriptedError)
                ? "simulated"
                : "simulated error";
            // The capture is added before the scripted error is thrown, so failed simulated calls
            // still appear in CapturedSideEffects.
            var effect = CreateCapture(
                setting,
                invocationIndex,
                WorkflowTraceActivityDisposition.Simulate,
                workflowInstance,
                outcome);
            effect.Payload = payload;
            effect.PayloadOmittedByLimit = this.policy.CapturePayloads && payload == null;
            capturedSideEffects.Add(effect);
            // The trace records outbound.failed, then the caller gets an InvalidOperationException
            // carrying the scripted message.
            if (!string.IsNullOrWhiteSpace(policy.ScriptedError))
            {
                if (traceContext?.IsEnabled(WorkflowExecutionTraceLevel.Normal) == true)
                {
                    traceContext.Record(
                        WorkflowExecutionTraceLevel.Normal,
                        executionRequest,
                        workflowInstance,
                        "outbound.failed",
                        "simulated-error",
                        policy.ScriptedError);
                }
                throw new InvalidOperationException(policy.ScriptedError);
            }
            if (traceContext?.IsEnabled(WorkflowExecutionTraceLevel.Normal) == true)
            {
                traceContext.Record(
                    WorkflowExecutionTraceLevel.Normal,
                    executionRequest,
                    workflowInstance,
                    "outbound.completed",
                    "simulated",
                    string.Empty);
                // notCaptured can only be true when a response was expected, so senders without
                // one record neither response entry.
                if (notCaptured)
                {
                    traceContext.Record(
                        WorkflowExecutionTraceLevel.Normal,
                        executionRequest,
                        workflowInstance,
                        "response.not-captured",
                        "not-captured",
                        "No response was recorded for this simulated activity.");
                }
                else if (!string.IsNullOrEmpty(responseText))
                {
                    traceContext.Record(
                        WorkflowExecutionTraceLevel.Normal,
                        executionRequest,
                        workflowInstance,
                        "response.received",
                        "simulated",
                        string.Empty);
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps the smallest of the text length, maximumLength, the call's remaining budget and
        /// the run's remaining budget, then charges that amount to both budgets. Example: a
        /// 300000-character text with maximumLength 262144, 524288 left for the call and 900000
        /// already used this run gives min(300000, 262144, 524288, 148576) = 148576 characters
        /// kept, with truncated set to true.
        /// </summary>
        private string CaptureText(
            string text,
            ref int remainingInvocationCharacters,
            int maximumLength,
            out bool truncated)
        {
            text = text ?? string.Empty;
            var captureLength = Math.Min(
                text.Length,
                Math.Min(
                    maximumLength,
                    Math.Min(remainingInvocationCharacters,
                        MaxCapturedCharactersPerExecution - capturedPayloadCharacters)));
            // For example, cutting at 100 where text[99] is a high surrogate keeps 99 characters.
            if (captureLength > 0 && captureLength < text.Length &&
                char.IsHighSurrogate(text[captureLength - 1]))
            {
                // Never split a surrogate pair; omit the unmatched lead surrogate.
                captureLength--;
            }
            truncated = captureLength < text.Length;
            remainingInvocationCharacters -= captureLength;
            capturedPayloadCharacters += captureLength;
            // Untruncated input is returned unchanged, except that null comes back as an empty
            // string.
            return truncated ? text.Substring(0, captureLength) : text;
        }

        /// <summary>
        /// TryGetValue leaves count at 0 for an unseen id, so the first call returns 1.
        /// </summary>
        private int NextInvocationIndex(Guid settingId)
        {
            invocationCounts.TryGetValue(settingId, out var count);
            count++;
            invocationCounts[settingId] = count;
            return count;
        }

        /// <summary>
        /// Matches the exact index only, first match in list order. Index 0 is not a wildcard here.
        /// </summary>
        private WorkflowTraceActivityPolicy FindPolicy(Guid settingId, int invocationIndex)
        {
            return policy.Activities?.FirstOrDefault(item =>
                item != null && item.SettingId == settingId &&
                item.InvocationIndex == invocationIndex);
        }

        /// <summary>
        /// InvocationIndex holds the 1-based action position, not a call count. Any action that is
        /// neither a notification nor a custom transformer is labelled code-transformer.
        /// </summary>
        private static WorkflowTraceCapturedSideEffect CreateTransformerCapture(
            ITransformerSetting setting,
            int actionIndex,
            WorkflowTraceActivityDisposition disposition,
            ITransformerAction action,
            string outcome)
        {
            return new WorkflowTraceCapturedSideEffect
            {
                SettingId = setting?.Id ?? Guid.Empty,
                InvocationIndex = actionIndex + 1,
                Transport = action is NotificationTransformerAction
                    ? "notification"
                    : action is CustomTransformerAction ? "custom-transformer" : "code-transformer",
                Disposition = disposition,
                RequestSummary = action?.Description ?? action?.GetType().Name ?? string.Empty,
                Outcome = outcome
            };
        }

        /// <summary>
        /// RequestSummary records only the request length, for example characters=0 when there is
        /// no message. The setting must be non-null.
        /// </summary>
        private static WorkflowTraceCapturedSideEffect CreateCapture(
            ISenderSetting setting,
            int invocationIndex,
            WorkflowTraceActivityDisposition disposition,
            WorkflowInstance workflowInstance,
            string outcome)
        {
            return new WorkflowTraceCapturedSideEffect
            {
                SettingId = setting.Id,
                InvocationIndex = invocationIndex,
                Transport = SendReceiveManager.GetExecutionTransport(setting),
                Disposition = disposition,
                RequestSummary = "characters=" + (workflowInstance.Message?.Text?.Length ?? 0),
                Outcome = outcome
            };
        }

        /// <summary>
        /// Exposes the live list, including steps that failed.
        /// </summary>
        internal IReadOnlyList<WorkflowTraceRestrictedCodeOutcome> RestrictedCodeOutcomes => restrictedCodeOutcomes;

        /// <summary>
        /// Runs one code step against a copy of the workflow's restricted state and applies the
        /// result only after it succeeds. At most 256 steps are allowed per run, senders and
        /// transformers combined, and the 257th throws.
        /// </summary>
        private WorkflowTraceRestrictedCodeOutcome ExecuteRestrictedCode(
            WorkflowTraceRestrictedCodeStep step,
            WorkflowInstance workflow)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CheckExecution();
            if (restrictedCodeOutcomes.Count >= MaxCapturedInvocations)
            {
                throw new WorkflowTracePolicyException(
                    "Code Trace invocation limit exceeded.");
            }
            var state = workflow.CopyRestrictedCodeState();
            // Without an executor, or when it returns null, a step with trace code fails with
            // code.trace.executorUnavailable because Succeeded stays false. A step without trace
            // code is skipped as a success.
            var result = restrictedCodeExecutor?.Execute(step, state, cancellationToken) ?? (!string.IsNullOrWhiteSpace(step.TraceCode)
                    ? new WorkflowTraceRestrictedCodeResult
                    {
                        DiagnosticCode = "code.trace.executorUnavailable"
                    }
                    : new WorkflowTraceRestrictedCodeResult
                    {
                        Succeeded = true,
                        Skipped = true,
                        DiagnosticCode = "code.trace.empty"
                    });
            // Checked again because the executor call may have taken time.
            cancellationToken.ThrowIfCancellationRequested();
            var outcome = new WorkflowTraceRestrictedCodeOutcome
            {
                ActivitySettingId = step.ActivitySettingId,
                ComponentSettingId = step.ComponentSettingId,
                TraceStepId = step.TraceStepId,
                ActionIndex = step.ActionIndex,
                SourceKind = result.SourceKind,
                Skipped = result.Skipped,
                Succeeded = result.Succeeded,
                DiagnosticCode = result.DiagnosticCode ?? string.Empty
            };
            // The outcome is added before the success check, so rejected steps also appear in
            // RestrictedCodeOutcomes.
            restrictedCodeOutcomes.Add(outcome);
            if (!result.Succeeded)
            {
                throw new WorkflowTracePolicyException(
                    "Restricted Code Trace rejected the step: " + outcome.DiagnosticCode);
            }
            if (!result.Skipped)
            {
                try
                {
                    // Applies to sender steps only. When the workflow has no response yet, the
                    // copied state holds one and the result returned none, the state's response is
                    // carried into the result.
                    if (step.ActionIndex == 0 &&
                        workflow.CurrentActivityInstance.ResponseMessage == null &&
                        state.ResponseMessage != null &&
                        result.ResponseMessage == null)
                    {
                        result.ResponseMessage = new WorkflowTraceRestrictedCodeMessage
                        {
                            Text = state.ResponseMessage.Text,
                            MessageType = state.ResponseMessage.MessageType
                        };
                    }
                    workflow.ApplyRestrictedCodeResult(result, state);
                    outcome.VariableAssignmentCount = result.VariableChanges.Count;
                }
                catch
                {
                    // A failure while applying the result marks the outcome
                    // code.trace.invalidResult, then the original exception is rethrown.
                    outcome.Succeeded = false;
                    outcome.DiagnosticCode = "code.trace.invalidResult";
                    throw;
                }
            }
            // The snapshot is taken after the result is applied, so names the code has just set
            // are not reported as unavailable.
            var known = workflow.GetTraceVariablesSnapshot();
            // Names must be non-blank, at most 200 characters, free of control characters and
            // absent from the snapshot; names differing only in case count once. One name beyond
            // the remaining allowance is taken so that truncation can be detected.
            var candidateNames = (step.DeclaredVariables ?? new List<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name) &&
                               name.Length <= 200 &&
                               !name.Any(char.IsControl) &&
                               !known.ContainsKey(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(0, 512 - unavailableVariableNames) + 1)
                .ToList();
            // Example: with 510 names already reported and 5 candidates, Take(3) yields 3, which
            // exceeds 2. Two names are kept, truncation is flagged and the total reaches 512,
            // after which every step keeps none.
            var remainingUnavailable = Math.Max(0, 512 - unavailableVariableNames);
            outcome.UnavailableVariablesTruncated = candidateNames.Count > remainingUnavailable;
            outcome.UnavailableVariables = candidateNames
                .Take(remainingUnavailable)
                .ToList();
            unavailableVariableNames += outcome.UnavailableVariables.Count;
            return outcome;
        }
    }
}
