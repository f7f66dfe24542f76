/*
 * Lets System.Text.Json carry Newtonsoft JObject and JToken values by passing them through JSON
 * text, and keeps Workflow's WorkflowFileMetadata property out of System.Text.Json's own contract.
 * Configure must run on an options instance before it is first used, because it both adds this
 * factory and replaces the type info resolver. On read, System.Text.Json parses the value once and
 * Newtonsoft reloads it with duplicate keys treated as an error. On write, the Newtonsoft text is
 * parsed again and copied into the writer.
 */
namespace IntegrationHost.Server
{
    using System;
    using System.IO;
    using IntegrationHost.Types;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using JsonTokenLoadSettings = Newtonsoft.Json.Linq.JsonLoadSettings;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed class WorkflowRevisionJsonConverter : JsonConverterFactory
    {
        public static void Configure(JsonSerializerOptions options)
        {
            options.Converters.Add(new WorkflowRevisionJsonConverter());
            // The modifier is layered over any resolver already set, or over the default resolver
            // when none is set.
            options.TypeInfoResolver = (options.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver())
                .WithAddedModifier(info =>
                {
                    if (info.Type != typeof(Workflow))
                    {
                        return;
                    }

                    // The loop walks backwards so that RemoveAt does not shift properties not yet
                    // visited, and the match ignores case, so a name that differs only in casing
                    // is still removed.
                    for (int i = info.Properties.Count - 1; i >= 0; i--)
                    {
                        if (string.Equals(info.Properties[i].Name, nameof(Workflow.WorkflowFileMetadata),
                                StringComparison.OrdinalIgnoreCase))
                        {
                            info.Properties.RemoveAt(i);
                        }
                    }
                });
        }

        public override bool CanConvert(Type typeToConvert)
        {
            // Only these exact types match, so JArray or JValue members are not handled by this
            // factory.
            return typeToConvert == typeof(JToken) || typeToConvert == typeof(JObject);
        }

        public override System.Text.Json.Serialization.JsonConverter CreateConverter(
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            return typeToConvert == typeof(JObject)
                ? new ObjectConverter()
                : new TokenConverter();
        }

        private static JToken ReadToken(ref Utf8JsonReader reader)
        {
            // ParseValue consumes exactly one value from the reader, and DateParseHandling.None
            // keeps strings that look like dates as plain strings when Newtonsoft reloads the
            // text.
            using var document = JsonDocument.ParseValue(ref reader);
            using JsonTextReader token = new JsonTextReader(new StringReader(document.RootElement.GetRawText()))
            {
                DateParseHandling = DateParseHandling.None
            };
            try
            {
                // With Error handling, an object such as {"a":1,"a":2} fails to load instead of
                // keeping one of the two values.
                return JToken.Load(token, new JsonTokenLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
            }
            catch (Newtonsoft.Json.JsonException exception)
            {
                // The failure is rethrown as the System.Text.Json exception type, with the
                // Newtonsoft error as its inner exception.
                throw new System.Text.Json.JsonException("Ambiguous workflow metadata.", exception);
            }
        }

        private static void WriteToken(Utf8JsonWriter writer, JToken value)
        {
            using var document = JsonDocument.Parse(value.ToString(Formatting.None));
            document.RootElement.WriteTo(writer);
        }

        private sealed class TokenConverter : System.Text.Json.Serialization.JsonConverter<JToken>
        {
            public override JToken Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
                => ReadToken(ref reader);

            public override void Write(Utf8JsonWriter writer, JToken value, JsonSerializerOptions options)
                => WriteToken(writer, value);
        }

        private sealed class ObjectConverter : System.Text.Json.Serialization.JsonConverter<JObject>
        {
            /// <summary>
            /// A JSON array or scalar loads as a token that is not an object, so the cast yields
            /// null and the read fails.
            /// </summary>
            public override JObject Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
                => ReadToken(ref reader) as JObject
                   ?? throw new System.Text.Json.JsonException("Workflow file metadata must be an object.");

            public override void Write(Utf8JsonWriter writer, JObject value, JsonSerializerOptions options)
                => WriteToken(writer, value);
        }
    }
}
