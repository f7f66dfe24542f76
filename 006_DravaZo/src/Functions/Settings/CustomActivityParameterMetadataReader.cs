/*
 * Builds UI metadata for the parameters of a custom activity by reading ParameterUi attributes
 * declared on a type through reflection. An attribute is recognised by its full or short type
 * name, and its properties are read by name. So any attribute class with the right name and
 * properties works, and a missing property just yields null. Free-form strings for editor type and
 * purpose are normalised and mapped onto enum values, and unknown strings fall back to Text. The
 * result is keyed by parameter name, ignoring case, and a null type gives an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DravaZo.Functions.Settings
{
    internal static class CustomActivityParameterMetadataReader
    {
        private const string ParameterUiAttributeFullName = "DravaZo.Integrations.ParameterUiAttribute";

        public static Dictionary<string, CustomActivityParameterUiMetadata> Read(Type type)
        {
            Dictionary<string, CustomActivityParameterUiMetadata> metadataByParameterName = new Dictionary<string, CustomActivityParameterUiMetadata>(StringComparer.InvariantCultureIgnoreCase);

            if (type == null)
            {
                return metadataByParameterName;
            }

            // inherit: false limits the scan to attributes declared directly on this type, not
            // ones inherited from base classes.
            object[] attributes = Attribute.GetCustomAttributes(type, inherit: false);
            foreach (object attributeObject in attributes)
            {
                Attribute attribute = attributeObject as Attribute;
                Type attributeType = attributeObject.GetType();
                if (attributeType == null)
                {
                    continue;
                }

                // The type is matched by name rather than by a type reference, so an attribute
                // qualifies if either its full name or its short name matches.
                if (!string.Equals(attributeType.FullName, ParameterUiAttributeFullName, StringComparison.Ordinal) &&
                    !string.Equals(attributeType.Name, "ParameterUiAttribute", StringComparison.Ordinal))
                {
                    continue;
                }

                // An attribute without a usable ParameterName cannot be keyed, so it is skipped.
                string parameterName = GetStringProperty(attribute, "ParameterName");
                if (string.IsNullOrWhiteSpace(parameterName))
                {
                    continue;
                }

                // The indexer overwrites existing entries, so when two attributes name the same
                // parameter (for example "Port" and "port" under the case-insensitive comparer),
                // the later one wins.
                metadataByParameterName[parameterName] = new CustomActivityParameterUiMetadata
                {
                    EditorType = ParseEditorType(GetStringProperty(attribute, "EditorType")),
                    Purpose = ParsePurpose(GetStringProperty(attribute, "Purpose")),
                    Options = GetStringArrayProperty(attribute, "Options"),
                    ValidationRegex = GetStringProperty(attribute, "ValidationRegex"),
                    ValidationMessage = GetStringProperty(attribute, "ValidationMessage")
                };
            }

            return metadataByParameterName;
        }

        private static string GetStringProperty(object attribute, string propertyName)
        {
            return GetPropertyValue(attribute, propertyName) as string;
        }

        private static string[] GetStringArrayProperty(object attribute, string propertyName)
        {
            // The result is never null. For example, {" a ", "", null, "b"} becomes {"a", "b"},
            // and a missing or non-array property becomes an empty array.
            string[] values = GetPropertyValue(attribute, propertyName) as string[];
            if (values != null)
            {
                return values.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToArray();
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// A missing property makes GetProperty return null and the ?. short-circuits. A getter
        /// that throws is caught, so every failure reaches callers as null.
        /// </summary>
        private static object GetPropertyValue(object attribute, string propertyName)
        {
            if (attribute == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return null;
            }

            try
            {
                return attribute.GetType().GetProperty(propertyName)?.GetValue(attribute);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The input is normalised first, so "Combo Box", "combo-box" and "COMBOBOX" all become
        /// "combobox" and map to Combo. Null, blank or unrecognised text maps to Text.
        /// </summary>
        private static CustomActivityParameterEditorType ParseEditorType(string editorType)
        {
            switch (Normalize(editorType))
            {
                case "combo":
                case "combobox":
                    return CustomActivityParameterEditorType.Combo;
                case "checkbox":
                case "boolean":
                case "bool":
                    return CustomActivityParameterEditorType.Checkbox;
                case "integer":
                case "numeric":
                case "int":
                case "number":
                    return CustomActivityParameterEditorType.Integer;
                default:
                    return CustomActivityParameterEditorType.Text;
            }
        }

        /// <summary>
        /// After normalisation, "Connection String" becomes "connectionstring" and maps to
        /// ConnectionString. Anything unrecognised maps to Text.
        /// </summary>
        private static CustomActivityParameterPurpose ParsePurpose(string purpose)
        {
            switch (Normalize(purpose))
            {
                case "secret":
                    return CustomActivityParameterPurpose.Secret;
                case "connectionstring":
                    return CustomActivityParameterPurpose.ConnectionString;
                default:
                    return CustomActivityParameterPurpose.Text;
            }
        }

        /// <summary>
        /// Keeps only letters and digits and lowercases with the invariant culture, so the switch
        /// cases above must be written in that form.
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }
    }
}
