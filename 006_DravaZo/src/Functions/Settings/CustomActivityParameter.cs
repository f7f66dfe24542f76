/*
 * Holds one parameter of a custom activity: its persisted name, description, required flag and
 * value, plus UI metadata used only by the editor. ApplyMetadata copies the name and required flag
 * from a ParameterAttribute and the editor settings from CustomActivityParameterUiMetadata, then
 * validates. UpdateEditorValidationState recomputes ValidationError and IsEditorValueValid each
 * time it is called. At run time the value is expanded with the workflow's variables, written into
 * a variable named after the parameter, and masked in logs when its purpose is Secret or
 * ConnectionString.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class CustomActivityParameter
    {
        public CustomActivityParameter()
        {
        }

        public CustomActivityParameter(DravaZo.Integrations.ParameterAttribute parameter)
        {
            ApplyMetadata(parameter, null);
        }

        public string ParameterName { get; set; }
        public string ParameterDescription { get; set; }
        public bool IsRequired { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// Members marked JsonIgnore are not saved with the parameter. After JSON loading they hold
        /// their initializer values until ApplyMetadata sets them.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public bool AllowVariableBinding { get; set; } = true;
        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public string[] Options { get; set; } = Array.Empty<string>();
        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public bool IsEditorValueValid { get; set; } = true;
        /// <summary>
        /// Collects JSON properties that match no member during deserialization and writes them
        /// back out on serialization, so unknown fields survive a round trip.
        /// </summary>
        [Newtonsoft.Json.JsonExtensionData]
        [field: System.NonSerialized]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> UnknownJsonProperties { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public CustomActivityParameterEditorType EditorType { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public CustomActivityParameterPurpose Purpose { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public string ValidationRegex { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public string ValidationMessage { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        [field: System.NonSerialized]
        public string ValidationError { get; set; }

        /// <summary>
        /// Secret and ConnectionString purposes are masked; every other purpose is logged as is.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ShouldMaskValueInLog => Purpose == CustomActivityParameterPurpose.Secret || Purpose == CustomActivityParameterPurpose.ConnectionString;

        /// <summary>
        /// A null parameter leaves the name and description null and IsRequired false. A null
        /// uiMetadata is replaced by a new default instance before its values are copied.
        /// </summary>
        internal void ApplyMetadata(
            DravaZo.Integrations.ParameterAttribute parameter,
            CustomActivityParameterUiMetadata uiMetadata)
        {
            ParameterName = parameter?.Name;
            ParameterDescription = parameter?.Description;
            IsRequired = parameter?.IsRequired == true;

            uiMetadata ??= new CustomActivityParameterUiMetadata();
            EditorType = uiMetadata.EditorType;
            Purpose = uiMetadata.Purpose;
            AllowVariableBinding = uiMetadata.AllowVariableBinding;
            ValidationRegex = uiMetadata.ValidationRegex;
            ValidationMessage = uiMetadata.ValidationMessage;
            Options = uiMetadata.Options ?? Array.Empty<string>();
            UpdateEditorValidationState();
        }

        public string UpdateEditorValidationState()
        {
            ValidationError = GetValidationError();
            IsEditorValueValid = string.IsNullOrWhiteSpace(ValidationError);
            return ValidationError;
        }

        /// <summary>
        /// Takes the already resolved value. Null becomes an empty string, and masked parameters
        /// always show &lt;hidden&gt; whatever the value.
        /// </summary>
        public string GetDisplayValueForLog(string resolvedValue)
        {
            if (ShouldMaskValueInLog)
            {
                return "<hidden>";
            }

            return resolvedValue ?? string.Empty;
        }

        public void SetTheToValue(WorkflowInstance workflowInstance, string fromValue)
        {
            workflowInstance.SetVariable(ParameterName, fromValue);
        }

        public static string GetTheValue(WorkflowInstance workflowInstance, string value)
        {
            return workflowInstance.ProcessVariables(value);
        }

        private string GetValidationError()
        {
            // An empty or whitespace value is an error only when required, and no type or regex
            // checks run on it.
            if (string.IsNullOrWhiteSpace(Value))
            {
                return IsRequired ? ParameterName + " is required." : null;
            }

            switch (EditorType)
            {
                case CustomActivityParameterEditorType.Combo:
                    if (Options == null || Options.Length == 0)
                    {
                        return ParameterName + " does not have any selectable options configured.";
                    }

                    // Matching is exact and case-sensitive: with options A and B, the value a is
                    // rejected.
                    if (!Array.Exists(Options, option => string.Equals(option, Value, StringComparison.Ordinal)))
                    {
                        return ParameterName + " must be one of the configured options.";
                    }
                    break;
                case CustomActivityParameterEditorType.Checkbox:
                    // bool.TryParse accepts true or false in any letter case, ignoring surrounding
                    // whitespace; 1 and yes fail.
                    if (!bool.TryParse(Value, out _))
                    {
                        return ParameterName + " must be set using the checkbox.";
                    }
                    break;
                case CustomActivityParameterEditorType.Integer:
                    // The value must fit a 32-bit int under the invariant culture: -42 passes,
                    // while 1,000 and 2147483648 fail.
                    if (!int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                    {
                        return ParameterName + " must be a whole number.";
                    }
                    break;
            }

            // The regex is checked only for values that have no variable reference, as found by
            // GetListOfVariablesInText. The editor type checks above still apply to such values.
            if (!string.IsNullOrWhiteSpace(ValidationRegex) && !ContainsVariableReference(Value))
            {
                try
                {
                    // Regex.IsMatch succeeds on a match anywhere in the value unless the pattern
                    // itself is anchored.
                    if (!Regex.IsMatch(Value, ValidationRegex))
                    {
                        return string.IsNullOrWhiteSpace(ValidationMessage)
                            ? ParameterName + " has an invalid value."
                            : ValidationMessage;
                    }
                }
                catch (ArgumentException)
                {
                    // An invalid pattern makes Regex.IsMatch throw ArgumentException, which is
                    // reported as a configuration error instead of propagating.
                    return ParameterName + " has an invalid validation regex configuration.";
                }
            }

            return null;
        }

        private static bool ContainsVariableReference(string value)
        {
            return FunctionHelpers.GetListOfVariablesInText(value).Count > 0;
        }
    }

    /// <summary>
    /// Editor-side description of a parameter. Variable binding is offered only for the Text editor
    /// type.
    /// </summary>
    internal sealed class CustomActivityParameterUiMetadata
    {
        public CustomActivityParameterEditorType EditorType { get; set; }
        public CustomActivityParameterPurpose Purpose { get; set; }
        public string ValidationRegex { get; set; }
        public string ValidationMessage { get; set; }
        public bool AllowVariableBinding => EditorType == CustomActivityParameterEditorType.Text;
        public string[] Options { get; set; } = Array.Empty<string>();
    }
}
