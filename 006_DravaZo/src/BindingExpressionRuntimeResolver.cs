/*
 * Turns a parsed binding expression into a string. It finds the source activity's setting in the
 * workflow and checks that the activity already ran. It then chooses the message role the setting
 * supports, reads the expression's path from that message, and applies the formatter. Each failed
 * check throws InvalidOperationException with a message naming the source activity.
 */
using System;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Integrations;
using DravaZo.WorkflowExpressions;

namespace DravaZo
{
    // Runtime-only seam for Binding expressions.
    internal sealed class BindingExpressionRuntimeResolver
    {
        // The Workflow remains the owner of activity results and bindings.
        private readonly WorkflowInstance workflowInstance;

        // Require a concrete Workflow context.
        internal BindingExpressionRuntimeResolver(WorkflowInstance workflowInstance)
        {
            // A null instance throws ArgumentNullException at construction, so later calls never
            // need to check it.
            this.workflowInstance = workflowInstance ?? throw new ArgumentNullException(nameof(workflowInstance));
        }

        // Resolve one already-parsed Binding AST. Parse validity is checked
        // first; when the source is omitted the workflow's root is used.
        internal string Resolve(BindingExpression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }
            if (!expression.IsValid)
            {
                throw new InvalidOperationException($"Cannot resolve invalid Binding expression '{expression.ToExpression()}' ({expression.ParseError}).");
            }
            // Without an explicit source, the workflow instance's own Id names the root activity.
            var sourceActivityId = expression.SourceActivityId ?? workflowInstance.Id;

            var setting = workflowInstance.GetBindingSourceSetting(sourceActivityId);
            if (setting == null)
            {
                throw new InvalidOperationException($"Binding expression source activity '{sourceActivityId}' does not exist in the current workflow.");
            }
            // An implicit source must resolve to a receiver setting; a sender at the root is
            // rejected.
            if (!expression.HasExplicitSourceActivityId && setting is not IReceiverSetting)
            {
                throw new InvalidOperationException($"A Binding expression without an explicit source must resolve from the current workflow's root receiver. The root setting '{sourceActivityId}' is not a receiver.");
            }

            // Binding data may only come from activities that have already
            // executed before the current activity.
            if (!workflowInstance.TryGetExecutedBindingActivity(sourceActivityId, out var sourceActivity))
            {
                throw new InvalidOperationException($"Binding expression source activity '{sourceActivityId}' has not executed before the current activity. It may have been skipped, filtered, failed, or placed later in the workflow.");
            }

            // Interpret the logical source role against the concrete setting
            // kind, then read the value from that message.
            var role = GetEffectiveRole(setting, expression.Role, sourceActivityId);
            var message = GetMessage(setting, sourceActivity, role, sourceActivityId);
            // A path with no value reads as an empty string before formatting.
            var actualValue = message.GetValueAtPath(expression.Path) ?? string.Empty;

            return Variable.ProcessBindingValue(actualValue, expression.FormatterText);
        }

        // Receiver source roles: the incoming request or the response of that
        // receiver. Sender source roles: the message sent or the response
        // received from that sender.
        private static BindingMessageRole GetEffectiveRole(ISetting sourceSetting, BindingMessageRole requestedRole, Guid sourceActivityId)
        {
            if (sourceSetting is IReceiverSetting)
            {
                // Receivers default to Request. Response is allowed only for a receiver with
                // response support, and any other role, including Message, throws.
                var role = requestedRole == BindingMessageRole.Unspecified ? BindingMessageRole.Request : requestedRole;
                if (role == BindingMessageRole.Request)
                {
                    return role;
                }

                // A response role depends on the receiver supporting responses.
                if (role == BindingMessageRole.Response && sourceSetting is IReceiverWithResponseSetting)
                {
                    return role;
                }

                throw UnsupportedRole(sourceActivityId, "receiver", role);
            }

            if (sourceSetting is ISenderSetting senderSetting)
            {
                var role = requestedRole;
                if (role == BindingMessageRole.Unspecified)
                {
                    // Senders default to Response when a response is available, otherwise to
                    // Message. Request is never accepted for a sender.
                    role = SenderSupportsResponse(senderSetting) ? BindingMessageRole.Response : BindingMessageRole.Message;
                }

                if (role == BindingMessageRole.Message)
                {
                    return role;
                }

                if (role == BindingMessageRole.Response && SenderSupportsResponse(senderSetting))
                {
                    return role;
                }

                throw UnsupportedRole(sourceActivityId, "sender", role);
            }

            // A setting that is neither a receiver nor a sender cannot supply any message.
            throw new InvalidOperationException($"Binding expression source activity '{sourceActivityId}' does not expose a receiver or sender message.");
        }

        /// <summary>
        /// The role has already been validated, so each setting kind needs only a two-way choice.
        /// Receiver Request and sender Message read Message; any other role reads ResponseMessage.
        /// Only filtered senders are rejected up front. A filtered receiver reaches the null check
        /// on its message instead.
        /// </summary>
        private static IMessage GetMessage(ISetting sourceSetting, IActivityInstance sourceActivity, BindingMessageRole role, Guid sourceActivityId)
        {
            // A filtered sender has no outgoing message or response.
            if (sourceSetting is ISenderSetting && sourceActivity.Filtered)
            {
                throw new InvalidOperationException($"Binding expression source activity '{sourceActivityId}' was filtered and did not produce a '{RoleName(role)}' message.");
            }

            IMessage message;
            if (sourceSetting is IReceiverSetting)
            {
                message = role == BindingMessageRole.Request ? sourceActivity.Message : sourceActivity.ResponseMessage;
            }
            else
            {
                message = role == BindingMessageRole.Message ? sourceActivity.Message : sourceActivity.ResponseMessage;
            }

            if (message != null)
            {
                return message;
            }

            throw new InvalidOperationException($"Binding expression source activity '{sourceActivityId}' did not produce the requested '{RoleName(role)}' message. The activity may have been skipped, filtered, failed, or completed without that message.");
        }

        private static bool SenderSupportsResponse(ISenderSetting senderSetting)
        {
            // A sender supports responses only when its setting implements
            // ISenderWithResponseSetting and ResponseNotAvailable is false.
            return senderSetting is ISenderWithResponseSetting responseSetting && !responseSetting.ResponseNotAvailable;
        }

        private static InvalidOperationException UnsupportedRole(Guid sourceActivityId, string sourceKind, BindingMessageRole role)
        {
            return new InvalidOperationException($"Binding expression source activity '{sourceActivityId}' is a {sourceKind} and cannot provide the '{RoleName(role)}' message role.");
        }

        private static string RoleName(BindingMessageRole role)
        {
            // Lower-cases the enum name for error text; for example, Response becomes "response".
            return role.ToString().ToLowerInvariant();
        }
    }
}
