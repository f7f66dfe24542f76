/*
 * Checks, before a workflow is saved, that every reference made inside its settings points at a
 * receiver, activity or sender in the same collection. References come in three forms: GUID
 * properties such as FromSetting, variable bindings embedded in text fields such as templates,
 * paths and SQL, and condition criteria kept as raw JSON in UnknownJsonProperties. Every path ends
 * in RequireSource, which lets Guid.Empty through as "no reference" and throws
 * InvalidDataException for any other id outside the allowed set. Null collections are skipped, but
 * null entries inside them are rejected.
 */
using System.IO;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Functions.Settings.Senders;
using DravaZo.WorkflowExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server;

internal static class WorkflowSaveBindingGuards
{
    internal static void RequireLocalBindings(IReadOnlyCollection<ISetting>? settings)
    {
        // A null collection or a null entry is rejected up front, so the loops below never meet a
        // null setting.
        if (settings is null || settings.Any(setting => setting is null))
            throw new InvalidDataException("Workflow settings are required.");
        // Only receivers, activities and senders can be binding sources, and editor sending
        // behaviour settings are left out even if they implement one of those. A filter or
        // transformer id that is none of these is not a valid target.
        HashSet<Guid> messageSources = new(settings
            .Where(setting => setting is IReceiverSetting or IActivitySetting or ISenderSetting)
            .Where(setting => setting is not IEditorSendingBehaviourSetting)
            .Select(setting => setting.Id));
        foreach (ISetting setting in settings)
        {
            // These are separate ifs, not an else-if chain, so a setting that implements several
            // interfaces has every matching group of fields checked.
            if (setting is IReceiverSetting receiver)
                RequireTextBindings(receiver.ReceivedMessageTemplate, messageSources);
            if (setting is IReceiverWithResponseSetting responder)
            {
                RequireSource(responder.ReturnResponseFromActivityId, messageSources);
                RequireTextBindings(responder.ResponseMessageTemplate, messageSources);
            }
            if (setting is ISenderSetting sender)
                RequireTextBindings(sender.MessageTemplate, messageSources);
            if (setting is ISenderWithResponseSetting responseSender)
                RequireTextBindings(responseSender.ResponseMessageTemplate, messageSources);
            if (setting is IFilterSetting filterSetting)
                RequireFilters(filterSetting.Filters, messageSources);
            // A null Transformers list is skipped, but a null action inside it is rejected.
            if (setting is ITransformerSetting transform && transform.Transformers is not null)
                foreach (ITransformerAction action in transform.Transformers)
                {
                    if (action is null) throw new InvalidDataException("Workflow transformer actions are required.");
                    RequireSource(action.FromSetting, messageSources);
                    RequireTextBindings(action.FromPath, messageSources);
                    // Mapping actions also carry a destination, and conditional actions carry two
                    // filter lists. All of these are checked.
                    if (action is CreateMappingTransformerAction mapping)
                    {
                        RequireSource(mapping.ToSetting, messageSources);
                        RequireTextBindings(mapping.ToPath, messageSources);
                    }
                    if (action is BeginConditionalTransformerAction conditional)
                    {
                        RequireFilters(conditional.Filters, messageSources);
                        RequireFilters(conditional.NewArrangedFilters, messageSources);
                    }
                }
            if (setting is IDatabaseSenderSetting databaseSender)
                RequireParameters(databaseSender.Parameters, messageSources);
            if (setting is IDatabaseReceiverSetting databaseReceiver)
            {
                RequireParameters(databaseReceiver.Parameters, messageSources);
                RequireParameters(databaseReceiver.PostExecutionParameters, messageSources);
                RequireTextBindings(databaseReceiver.SqlQuery, messageSources);
                RequireTextBindings(databaseReceiver.PostExecutionSqlQuery, messageSources);
            }
            if (setting is IHttpSenderSetting httpSender)
            {
                RequireParameters(httpSender.Headers, messageSources);
                RequireTextBindings(httpSender.Server, messageSources);
            }
            if (setting is IAzureServiceBusSenderSetting serviceBus)
                RequireParameters(serviceBus.ApplicationProperties, messageSources);
            // Condition sets are read from raw JSON in the shape
            // WorkflowConditionSets.Sets[].Criteria[]. Entries that are not JSON objects, and sets
            // without a Criteria array, are skipped rather than rejected.
            if (setting is Setting persisted && persisted.UnknownJsonProperties is not null
                && persisted.UnknownJsonProperties.TryGetValue("WorkflowConditionSets", out JToken? condition)
                && condition is JObject conditionSets
                && conditionSets["Sets"] is JArray conditionSetArray)
            {
                foreach (JObject set in conditionSetArray.OfType<JObject>())
                    if (set["Criteria"] is JArray conditions)
                        foreach (JObject item in conditions.OfType<JObject>())
                        {
                            RequireRegistrySource(item["FromSetting"], messageSources);
                            RequireRegistrySource(item["ToSetting"], messageSources);
                            // Path and ToPath are checked only when they are JSON strings. Any
                            // other token type is passed as null.
                            RequireTextBindings((item["Path"]?.Type ?? JTokenType.Null) == JTokenType.String
                                ? (string?)item["Path"] : null, messageSources);
                            RequireTextBindings((item["ToPath"]?.Type ?? JTokenType.Null) == JTokenType.String
                                ? (string?)item["ToPath"] : null, messageSources);
                        }
            }
        }
    }

    /// <summary>
    /// Checks both the From and To sides of every filter criterion.
    /// </summary>
    private static void RequireFilters(IEnumerable<DravaZo.MessageFilters.MessageFilter>? filters, HashSet<Guid> messageSources)
    {
        if (filters is null) return;
        foreach (DravaZo.MessageFilters.MessageFilter filter in filters)
        {
            if (filter is null) throw new InvalidDataException("Workflow filter criteria are required.");
            RequireSource(filter.FromSetting, messageSources);
            RequireSource(filter.ToSetting, messageSources);
            RequireTextBindings(filter.Path, messageSources);
            RequireTextBindings(filter.ToPath, messageSources);
        }
    }

    /// <summary>
    /// Also used for HTTP headers and Service Bus application properties, which share the
    /// DatabaseSettingParameter type.
    /// </summary>
    private static void RequireParameters(IEnumerable<DatabaseSettingParameter>? parameters, HashSet<Guid> messageSources)
    {
        if (parameters is null) return;
        foreach (DatabaseSettingParameter parameter in parameters)
        {
            if (parameter is null) throw new InvalidDataException("Workflow binding parameters are required.");
            RequireSource(parameter.FromSetting, messageSources);
            RequireTextBindings(parameter.Value, messageSources);
        }
    }

    private static void RequireRegistrySource(JToken? token, HashSet<Guid> messageSources)
    {
        // A missing or JSON-null id means no reference. Any other value must parse as a GUID, or
        // the save is refused.
        if (token is null || token.Type == JTokenType.Null) return;
        if (!Guid.TryParse(token.ToString(), out Guid source))
            throw new InvalidDataException("Workflow condition bindings must contain valid activity identifiers.");
        RequireSource(source, messageSources);
    }

    private static void RequireTextBindings(string? text, HashSet<Guid> messageSources)
    {
        // Each variable found in the text is parsed as a binding expression. One that parses with
        // a SourceActivityId is checked, and one that parses without a source needs no check.
        foreach (string binding in FunctionHelpers.GetListOfVariablesInText(text))
        {
            if (!BindingExpressionParser.TryParseBody(binding, out BindingExpression expression))
            {
                // A binding that does not parse is still checked when its first 36 characters, the
                // length of a hyphenated GUID, parse as a GUID. Anything else is skipped.
                if (binding.Length >= 36 && Guid.TryParse(binding[..36], out Guid ownerOnly))
                    RequireSource(ownerOnly, messageSources);
                continue;
            }
            if (expression.SourceActivityId.HasValue)
                RequireSource(expression.SourceActivityId.Value, messageSources);
        }
    }

    private static void RequireSource(Guid source, HashSet<Guid> messageSources)
    {
        // Guid.Empty stands for "no source" and always passes.
        if (source != Guid.Empty && !messageSources.Contains(source))
            throw new InvalidDataException("Workflow bindings must reference an activity in the same workflow.");
    }
}
