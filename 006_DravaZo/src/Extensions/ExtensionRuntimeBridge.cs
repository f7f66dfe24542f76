/*
 * Runs a custom transformer extension for the workflow's current activity and applies its reply to
 * the workflow. Transform acquires a provider lease from the extension catalog and builds a
 * request with CreateRequest. That request snapshots the parameters, the activity's messages, the
 * trace variables and every activity. Transform then blocks on the provider and hands the reply to
 * ApplyResult. ApplyResult checks every part of the result before its first write, so a rejected
 * result leaves messages, variables, errors and notifications unchanged. RequireRuntime runs first
 * in both entry points.
 */
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.Integrations.ExtensionBridge;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo.Extensions;

public static class ExtensionRuntimeBridge
{
    /// <summary>
    /// Shared guard for Transform and ApplyResult: a workflow flagged IsSimulationOnlyTrace gets an
    /// InvalidOperationException before any extension work happens.
    /// </summary>
    internal static void RequireRuntime(WorkflowInstance workflow)
    {
        if (workflow.IsSimulationOnlyTrace)
        {
            throw new System.InvalidOperationException("Custom extension execution is unavailable in simulated Trace.");
        }
    }

    /// <summary>Invokes the custom-transformer extension selected by the action.</summary>
    public static void Transform(WorkflowInstance workflow,
        CustomTransformerAction action, Dictionary<string, string> parameters)
    {
        // Checked before AcquireAsync, so a simulated trace never takes a provider lease.
        RequireRuntime(workflow);
        using ExtensionProviderLease provider = ExtensionCatalogService.Instance.AcquireAsync("Transformer",
            action.CustomTransformerTypeName).GetAwaiter().GetResult();
        // The same CurrentActivityInstance object goes to ApplyResult, which matters because
        // promoting a response requires that activity to still be the current one by reference.
        ExtensionInvokeRequest request = CreateRequest(workflow, workflow.CurrentActivityInstance,
            "Transform", parameters);
        // The async calls are blocked on with GetAwaiter().GetResult(), so a failure surfaces as
        // its own exception rather than an AggregateException. The lease is disposed only after
        // ApplyResult returns or throws.
        ExtensionInvokeResult result = provider.InvokeAsync(request).GetAwaiter().GetResult();
        ApplyResult(workflow, workflow.CurrentActivityInstance, provider.Descriptor, result, request.Parameters);
    }

    /// <summary>
    /// A null activity yields null messages, ActivityId and ActivityName, while the workflow-level
    /// context is still filled. Each dictionary entry becomes one ExtensionNamedValue, so the key
    /// "Mode" with value "x" is sent as Name "Mode", Value "x".
    /// </summary>
    internal static ExtensionInvokeRequest CreateRequest(WorkflowInstance workflow, IActivityInstance? activity,
        string phase, Dictionary<string, string> parameters) => new()
        {
            Phase = phase,
            Parameters = parameters.Select(pair => new ExtensionNamedValue
            { Name = pair.Key, Value = pair.Value }).ToList(),
            Message = Snapshot(activity?.Message), ResponseMessage = Snapshot(activity?.ResponseMessage),
            Context = new ExtensionInvocationContext
            {
                WorkflowId = workflow.Id.ToString(), InstanceId = workflow.InstanceId,
                ActivityId = activity?.Id.ToString(), ActivityName = activity?.Name,
                ReceivingActivityId = workflow.ReceivingActivityInstance?.Id.ToString(),
                Variables = workflow.GetTraceVariablesSnapshot().Select(pair => new ExtensionNamedValue
                { Name = pair.Key, Value = pair.Value }).ToList(),
                Activities = workflow.Activities.Select(item => new ExtensionActivitySnapshot
                {
                    ActivityId = item.Id.ToString(), ActivityName = item.Name, Filtered = item.Filtered,
                    Message = Snapshot(item.Message), ResponseMessage = Snapshot(item.ResponseMessage)
                }).ToList()
            }
        };

    /// <summary>
    /// Null in, null out; otherwise only the numeric type and the text cross to the extension.
    /// </summary>
    private static ExtensionMessage? Snapshot(IMessage? message) => message is null ? null
        : new ExtensionMessage { MessageType = MessageType(message), Text = message.Text };

    /// <summary>
    /// Binary and text classes map to their enum values, and a FunctionMessage reports its own
    /// MessageType. Anything else, including null, is reported as Text.
    /// </summary>
    private static int MessageType(IMessage? message) => message switch
    {
        Functions.BinaryMessage => (int)Functions.MessageTypes.Binary,
        Functions.TextMessage => (int)Functions.MessageTypes.Text,
        Functions.FunctionMessage functionMessage => (int)functionMessage.MessageType,
        _ => (int)Functions.MessageTypes.Text
    };

    /// <summary>
    /// Runs in two phases: all validation first, then writes to the messages, response promotion,
    /// variables, error state and notifications, in that order. resolvedParameters is needed only
    /// to resolve output-variable-name parameters.
    /// </summary>
    internal static void ApplyResult(WorkflowInstance workflow,
        IActivityInstance? activity, ExtensionDescriptor descriptor, ExtensionInvokeResult result,
        List<ExtensionNamedValue>? resolvedParameters = null)
    {
        RequireRuntime(workflow);
        // Rejects a null result, any SchemaVersion other than 1, a missing activity, more than 256
        // variable updates or more than 64 notifications; null lists count as zero.
        if (result is null || result.SchemaVersion != 1 || activity is null
            || (result.VariableUpdates?.Count ?? 0) > 256 || (result.Notifications?.Count ?? 0) > 64)
        {
            throw new System.InvalidOperationException("The extension returned an invalid result.");
        }

        List<ExtensionNamedValue> updates = result.VariableUpdates ?? [];
        ExtensionCatalogService.ValidateNamedValues(updates);
        // Builds the set of names the extension may write, matched case-insensitively: descriptor
        // variables plus the values sent for output-variable-name parameters.
        var declared = new HashSet<string>((descriptor.Variables ?? []).Select(variable => variable.Name),
            System.StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in descriptor.Parameters ?? [])
        {
            if (parameter.IsOutputVariableName)
            {
                // For example, a parameter "Target" flagged IsOutputVariableName and sent with
                // value " Total " adds "Total". Without resolvedParameters, nothing is added here.
                string? variableName = resolvedParameters?.FirstOrDefault(value => string.Equals(value.Name,
                    parameter.Name, System.StringComparison.OrdinalIgnoreCase))?.Value?.Trim();
                if (!string.IsNullOrWhiteSpace(variableName))
                {
                    declared.Add(variableName);
                }
            }
        }
        // Each update must name a declared variable or WORKFLOWERROR in any casing. A
        // WORKFLOWERROR value must parse with bool.TryParse, so "False" passes and "yes" throws.
        foreach (ExtensionNamedValue update in updates)
        {
            if (!declared.Contains(update.Name) &&
                !string.Equals(update.Name, "WORKFLOWERROR", System.StringComparison.OrdinalIgnoreCase))
            {
                throw new System.InvalidOperationException("The extension returned an undeclared variable update.");
            }
            if (string.Equals(update.Name, "WORKFLOWERROR", System.StringComparison.OrdinalIgnoreCase) &&
                !bool.TryParse(update.Value, out _))
            {
                throw new System.InvalidOperationException("The extension returned an invalid workflow error flag.");
            }
        }
        foreach (ExtensionNotification? notification in result.Notifications ?? [])
        {
            if (notification is null || string.IsNullOrWhiteSpace(notification.Text))
            {
                throw new System.InvalidOperationException("The extension returned an invalid notification.");
            }
        }
        // A message replacement whose type differs or whose text cannot be built stops the result
        // here, before either message is written.
        ValidateMessageResult(activity.Message, result.Message);
        ValidateMessageResult(activity.ResponseMessage, result.ResponseMessage);
        // Promotion needs "workflow-response-v1" among the descriptor's required capabilities, an
        // existing response message, and this activity being the current one.
        if (result.PromoteResponseToWorkflow &&
            (descriptor.RequiredContextCapabilities?.Contains("workflow-response-v1") != true ||
             activity.ResponseMessage is null || !ReferenceEquals(workflow.CurrentActivityInstance, activity)))
        {
            throw new System.InvalidOperationException("The extension cannot promote this activity response to the workflow.");
        }

        // activity.Message cannot be null here, because ValidateMessageResult throws when a
        // replacement arrives for a null message.
        if (result.Message is not null) activity.Message.SetText(result.Message.Text ?? string.Empty);
        if (result.ResponseMessage is not null)
        {
            activity.ResponseMessage.SetText(result.ResponseMessage.Text ?? string.Empty);
        }
        // Done after SetText, so the workflow receives the already replaced response.
        if (result.PromoteResponseToWorkflow) workflow.SetReponseMessage(activity.ResponseMessage);
        foreach (ExtensionNamedValue update in updates)
        {
            workflow.SetVariable(update.Name, update.Value);
        }
        // WorkflowError is separate from the WORKFLOWERROR variable; only non-blank text marks the
        // workflow errored.
        if (!string.IsNullOrWhiteSpace(result.WorkflowError))
        {
            workflow.Errored(result.WorkflowError);
        }
        foreach (ExtensionNotification notification in result.Notifications ?? [])
        {
            workflow.CreateNotification(notification.Text, notification.Critical,
                notification.UniquenessCode);
        }
    }

    /// <summary>
    /// A null replacement means "keep the current message". Otherwise its type must equal
    /// MessageType(current). A throwaway message of the same kind is then built from the new text
    /// and the current options and disposed, so any exception from construction rejects the result
    /// before ApplyResult writes anything.
    /// </summary>
    private static void ValidateMessageResult(IMessage? current, ExtensionMessage? replacement)
    {
        if (replacement is null)
            return;
        if (current is null || replacement.MessageType != MessageType(current))
            throw new System.InvalidOperationException("The extension result does not match the current message type.");

        var text = replacement.Text ?? string.Empty;
        // options is null when current is not a FunctionMessage.
        var options = (current as Functions.FunctionMessage)?.MessageTypeOptions;
        using IMessage candidate = current switch
        {
            Functions.JSONMessageAsXMLMessage => new Functions.JSONMessageAsXMLMessage(text, options),
            Functions.JSONMessage when replacement.MessageType == (int)Functions.MessageTypes.JSON => new Functions.JSONMessage(text, options),
            _ => Functions.FunctionHelpers.GetFunctionMessage(text, (Functions.MessageTypes)replacement.MessageType, options)
        };
    }
}
