/*
 * Looks up custom activity and transformer entries in the extension catalog and copies their
 * declared metadata onto saved workflow settings. Find is the shared lookup: it fetches the
 * catalog through the replaceable GetCatalog delegate on every call and compares normalized type
 * names, including legacy names. RefreshActivity and every GetVariables overload resolve their
 * descriptor through Find, so an unknown or ambiguous type name yields no changes or only an empty
 * variable set. CreateTransformer instead works from a descriptor the caller already holds.
 */
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Activities;
using IntegrationHost.Types;

namespace DravaZo.Extensions;

public static class ExtensionMetadataAuthority
{
    /// <summary>
    /// Nothing is cached, so assigning a different delegate changes the result of every later
    /// lookup.
    /// </summary>
    public static Func<WorkflowDesignerExtensionCatalog> GetCatalog { get; set; } =
        static () => ExtensionCatalogService.Instance.GetCatalog();

    public static WorkflowDesignerCustomExtensionItem? Find(string kind, string typeName)
    {
        var catalog = GetCatalog();
        // Any kind other than "Activity" searches the transformers, and a null list is treated as
        // empty.
        var items = (kind == "Activity" ? catalog.CustomActivities : catalog.CustomTransformers) ?? new();
        // Each item is matched on its primary type name and all of its legacy names, with both
        // sides normalized before comparing.
        var matches = items.Where(item => new[] { item.TypeName }.Concat(item.LegacyTypeNames ?? new())
            .Any(id => ExtensionCatalogService.NormalizeTypeName(id) ==
                ExtensionCatalogService.NormalizeTypeName(typeName))).ToList();
        // A type name that matches two items, for example through a shared legacy name, returns
        // null, as does a name that matches none.
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Leaves the setting untouched when Find returns null. Otherwise it replaces the message
    /// definitions and merges parameters: saved parameters keep their values, missing ones are
    /// added with defaults, and parameters the descriptor no longer declares stay in the
    /// dictionary.
    /// </summary>
    public static void RefreshActivity(CustomActivityContainerSetting setting, bool useDefaults = false)
    {
        var descriptor = Find("Activity", setting.CustomActivityTypeName);
        if (descriptor is null) return;
        // A name the user has already set is kept, and only a blank one is filled from the
        // catalog.
        if (string.IsNullOrEmpty(setting.CustomActivityName))
            setting.CustomActivityName = descriptor.DisplayName;
        // When the descriptor declares no input message, any previous definition is cleared to
        // null.
        setting.InMessage = descriptor.InMessage is null ? null : new()
        {
            MessageType = (Integrations.TypeOfMessages)descriptor.InMessage.MessageTypeValue,
            SampleTemplateMessage = descriptor.InMessage.SampleMessage,
            UserCanEditTemplate = descriptor.InMessage.UserCanEditTemplate
        };
        setting.OutMessage = descriptor.OutMessage is null ? null : new()
        {
            MessageType = (Integrations.TypeOfMessages)descriptor.OutMessage.MessageTypeValue,
            DefaultMessageType = (Integrations.TypeOfMessages)descriptor.OutMessage.DefaultMessageTypeValue,
            SampleResponseMessage = descriptor.OutMessage.SampleMessage
        };
        var parameters = setting.Parameters ?? new Dictionary<string, CustomActivityParameter>();
        foreach (var parameter in descriptor.Parameters)
        {
            // Matching uses ParameterName without regard to case rather than the dictionary key,
            // so a parameter stored under a differently cased key is still found, and the first
            // match wins.
            var existing = parameters.Values.FirstOrDefault(item => item is not null &&
                string.Equals(item.ParameterName, parameter.Name, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                existing = new CustomActivityParameter { ParameterName = parameter.Name, Value = parameter.DefaultValue };
                parameters[parameter.Name] = existing;
            }
            // Description, required flag and editor options are reapplied on every refresh, even
            // for existing parameters. Enum.Parse throws on an unknown name, which stops the
            // refresh after the earlier parameters have already been updated.
            existing.ApplyMetadata(
                new Integrations.ParameterAttribute(parameter.Name, parameter.Description, parameter.IsRequired),
                new CustomActivityParameterUiMetadata
                {
                    EditorType = Enum.Parse<CustomActivityParameterEditorType>(parameter.EditorType),
                    Purpose = Enum.Parse<CustomActivityParameterPurpose>(parameter.Purpose),
                    Options = parameter.Options?.ToArray() ?? Array.Empty<string>(),
                    ValidationRegex = parameter.ValidationRegex,
                    ValidationMessage = parameter.ValidationMessage
                });
            existing.AllowVariableBinding = parameter.AllowVariableBinding;
        }
        setting.Parameters = parameters;
        if (useDefaults)
        {
            // Only with useDefaults are both templates reset, to the sample message or to an empty
            // string.
            setting.MessageTemplate = descriptor.InMessage?.SampleMessage ?? String.Empty;
            setting.ResponseMessageTemplate = descriptor.OutMessage?.SampleMessage ?? String.Empty;
            // A value of 0, or a missing input message, leaves MessageType unchanged.
            if (descriptor.InMessage?.MessageTypeValue > 0)
                setting.MessageType = (MessageTypes)descriptor.InMessage.MessageTypeValue;
            // An output type value of 0 falls back to the default, so 0 with a default of 3 stores
            // 3.
            if (descriptor.OutMessage is not null)
                setting.ResponseMessageType = (MessageTypes)(descriptor.OutMessage.MessageTypeValue == 0
                    ? descriptor.OutMessage.DefaultMessageTypeValue : descriptor.OutMessage.MessageTypeValue);
        }
    }

    /// <summary>
    /// With no saved parameters, the result contains only the declared variables.
    /// </summary>
    public static Dictionary<string, IVariableCreator> GetVariables(string kind, string typeName) =>
        GetVariablesCore(kind, typeName, null);

    public static Dictionary<string, IVariableCreator> GetVariables(
        string kind, string typeName, IEnumerable<CustomActivityParameter>? parameters)
    {
        var saved = (parameters ?? Enumerable.Empty<CustomActivityParameter>()).ToArray();
        return GetVariablesCore(kind, typeName, metadata =>
        {
            var matches = saved.Where(item => item is not null &&
                string.Equals(item.ParameterName, metadata.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            // For each output-name parameter: no saved entry gives the declared default, exactly
            // one gives its value, and duplicates give null, which GetVariablesCore then skips.
            return matches.Length == 0 ? metadata.DefaultValue : matches.Length == 1 ? matches[0].Value : null;
        });
    }

    public static Dictionary<string, IVariableCreator> GetVariables(
        string kind, string typeName, IEnumerable<CreateParameterTransformerAction>? parameters)
    {
        var saved = (parameters ?? Enumerable.Empty<CreateParameterTransformerAction>()).ToArray();
        return GetVariablesCore(kind, typeName, metadata =>
        {
            var matches = saved.Where(item =>
                item is not null && string.Equals(item.ParameterName, metadata.Name, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length == 0) return metadata.DefaultValue;
            // Only a single entry sourced from a variable counts, and its FromPath is taken as the
            // output name.
            return matches.Length == 1 && matches[0].FromDirection == MessageSourceDirection.variable
                ? matches[0].FromPath : null;
        });
    }

    /// <summary>
    /// Declared variables come first, with their sample values. Output names read through the
    /// callback are then added, but only when nonblank, free of "${" and control characters, and
    /// not already present in the case-insensitive dictionary, so declared variables win any clash.
    /// </summary>
    private static Dictionary<string, IVariableCreator> GetVariablesCore(
        string kind, string typeName, Func<WorkflowDesignerCustomParameter, string?>? readOutputName)
    {
        var descriptor = Find(kind, typeName);
        var outputs = new Dictionary<string, IVariableCreator>(StringComparer.OrdinalIgnoreCase);
        foreach (var variable in descriptor?.Variables ?? new ())
            outputs[variable.Name] = new DravaZo.Dialogs.VariableCreator(variable.Name, variable.SampleValue, true);
        if (readOutputName is not null)
            foreach (var metadata in descriptor?.Parameters ?? new ())
            {
                if (!metadata.IsOutputVariableName) continue;
                // Trimming happens before both the checks and the insert, so " Out " is stored as
                // "Out".
                var name = readOutputName(metadata)?.Trim();
                if (string.IsNullOrWhiteSpace(name) || name.Contains("${", StringComparison.Ordinal) ||
                    name.Any(char.IsControl) || outputs.ContainsKey(name)) continue;
                outputs.Add(name, new DravaZo.Dialogs.VariableCreator(name, string.Empty, true));
            }
        return outputs;
    }

    public static CustomTransformerAction CreateTransformer(WorkflowDesignerCustomExtensionItem descriptor)
    {
        var action = new CustomTransformerAction { CustomTransformerTypeName = descriptor.TypeName, CustomTransformerName = descriptor.DisplayName };
        foreach (var parameter in descriptor.Parameters)
        {
            var value = new CreateParameterTransformerAction(
                new Integrations.ParameterAttribute(parameter.Name, parameter.Description, parameter.IsRequired));
            // A null default leaves FromPath as the constructor set it.
            if (parameter.DefaultValue is not null) value.FromPath = parameter.DefaultValue;
            action.Parameters[parameter.Name] = value;
        }
        return action;
    }
}
