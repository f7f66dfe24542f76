/*
 * Holds the serializable settings of a custom activity container. These are the activity's type
 * name, its display name and a parameter dictionary. In/out message attributes and variables are
 * not computed here: each getter first asks ExtensionMetadataAuthority to refresh this instance,
 * or asks it for the variables, passing the type name and parameter values. CreateParameters
 * rebuilds the parameter set from a type's ParameterAttribute list. Existing parameter objects
 * whose names match case-insensitively are kept, so their stored values survive.
 */
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using IntegrationHost.Types;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace DravaZo.Functions.Settings.Activities
{
    [Serializable]
    public class CustomActivityContainerSetting : SenderWithResponseSetting, ISettingWithVariables
    {
        private InMessageAttribute tempInMessage;
        public CustomActivityContainerSetting()
        {

        }

        [JsonIgnore]
        public override string Details
        {
            get
            {
                return CustomActivityName;
            }
        }
        [JsonIgnore]
        public override string SettingDialogType
        {
            get
            {
                return "DravaZo.Dialogs.EditCustomActivityContainerSetting";
            }
        }
        [JsonIgnore]
        public override string FunctionProviderType
        {
            get
            {
                return "DravaZo.Functions.Activities.CustomActivityContainer";
            }
        }
        public string CustomActivityTypeName { get; set; }
        public string CustomActivityName { get; set; }

        public Type GetCustomActivityType()
        {
            // This method always throws; type information comes through the metadata refresh
            // methods instead.
            throw new NotSupportedException("Version 5 custom activities use installed provider metadata, not local extension types.");
        }

        OutMessageAttribute tempOutMessage;

        public InMessageAttribute InMessage { get; set; }

        public InMessageAttribute GetInMessage()
        {
            // The refresh runs before the property is read, so the caller gets whatever InMessage
            // holds after the refresh.
            DravaZo.Extensions.ExtensionMetadataAuthority.RefreshActivity(this, false);

            return InMessage;
        }
        public OutMessageAttribute OutMessage { get; set; }
        public OutMessageAttribute GetOutMessage()
        {
            DravaZo.Extensions.ExtensionMetadataAuthority.RefreshActivity(this, false);

            return OutMessage;
        }

        Dictionary<string, IVariableCreator> variables;
        public Dictionary<string, IVariableCreator> GetVariables()
        {
            // When Parameters is null, the null-conditional operator passes null instead of a
            // value collection.
            return DravaZo.Extensions.ExtensionMetadataAuthority.GetVariables("Activity", CustomActivityTypeName, Parameters?.Values);
        }

        Dictionary<string, CustomActivityParameter> parameters;

        public Dictionary<string, CustomActivityParameter> Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }


        public void RefreshParametersFromType()
        {
            DravaZo.Extensions.ExtensionMetadataAuthority.RefreshActivity(this, false);
        }

        public void CreateParameters(Type type)
        {
            // The index is case-insensitive, so keys "Host" and "host" collapse into one entry,
            // and the later one wins.
            var existingParameters = new Dictionary<string, CustomActivityParameter>(StringComparer.InvariantCultureIgnoreCase);

            if (parameters != null)
            {
                foreach (var parameter in parameters)
                {
                    if (parameter.Value != null)
                    {
                        // The parameter's own name takes precedence over its dictionary key.
                        // Entries whose resulting name is blank are dropped.
                        var parameterName = parameter.Value.ParameterName ?? parameter.Key;

                        if (!string.IsNullOrWhiteSpace(parameterName))
                        {
                            existingParameters[parameterName] = parameter.Value;
                        }
                    }
                }
            }

            // The dictionary is replaced outright, so parameters no longer declared on the type
            // disappear.
            parameters = new Dictionary<string, CustomActivityParameter>(StringComparer.InvariantCultureIgnoreCase);

            var uiMetadata = CustomActivityParameterMetadataReader.Read(type);

            var attributes = new List<Attribute>(Attribute.GetCustomAttributes(type, typeof(ParameterAttribute)));

            foreach (var attribute in attributes)
            {
                var parameterAttribute = attribute as ParameterAttribute;

                if (parameterAttribute != null)
                {
                    CustomActivityParameter parameter;

                    // An existing object is reused so that its user-entered value is kept. Only
                    // new names get a fresh parameter.
                    if (!existingParameters.TryGetValue(parameterAttribute.Name, out parameter))
                    {
                        parameter = new CustomActivityParameter();
                    }

                    CustomActivityParameterUiMetadata metadata;
                    // A name with no UI metadata leaves metadata null, and ApplyMetadata receives
                    // that null.
                    uiMetadata.TryGetValue(parameterAttribute.Name, out metadata);
                    parameter.ApplyMetadata(parameterAttribute, metadata);

                    // If two attributes share a name, the last one processed replaces the earlier
                    // entry.
                    parameters[parameterAttribute.Name] = parameter;
                }
            }
        }

    }
}
