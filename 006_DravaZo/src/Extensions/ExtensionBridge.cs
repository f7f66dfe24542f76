/*
 * Converts extension messages between objects, JSON text and UTF-8 bytes while enforcing byte and
 * depth limits, and checks response envelopes. ParseObject is the gate for incoming JSON. It
 * checks the size, lets System.Text.Json check syntax and depth, then loads a Newtonsoft JObject
 * that refuses duplicate properties, trailing content, comments and "$" property names.
 * Deserialize and ReadResponse both pass through that gate before converting to a type.
 * ReadResponse also checks the envelope's version, its request id, its field types and the nested
 * payload's schema. ExtensionBridgeTransportException reports a transport failure and whether the
 * request may already have run.
 */
using DravaZo;
using DravaZo.Functions;
using DravaZo.Integrations;
using IntegrationHost.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;

namespace DravaZo.Extensions
{
    /// <summary>
    /// JSON boundary helpers for messages exchanged with extension runtimes.
    /// </summary>
    public static class ExtensionBridgeJson
    {
        /// <summary>
        /// Nesting limit shared by the serializer settings, the System.Text.Json pre-parse and the
        /// Newtonsoft reader, so all three refuse the same depth.
        /// </summary>
        private const int MaximumDepth = 64;

        /// <summary>
        /// 268435456 bytes is 256 MiB. It is the default limit and the largest value ValidateLimit
        /// accepts for any caller-supplied limit.
        /// </summary>
        private const int MaximumInputBytes = 268435456;

        /// <summary>
        /// A new serializer is built for each call. With TypeNameHandling.None and metadata
        /// properties ignored, "$type"-style members can never pick the CLR type.
        /// DateParseHandling.None keeps date-looking strings as strings.
        /// </summary>
        private static JsonSerializer CreateSerializer()
        {
            return JsonSerializer.Create(new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
                MaxDepth = MaximumDepth,
                Culture = System.Globalization.CultureInfo.InvariantCulture
            });
        }

        /// <summary>
        /// No size check happens here; Encode applies the byte limit to the resulting text.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            StringBuilder builder = new StringBuilder();
            using (StringWriter writer = new StringWriter(builder, System.Globalization.CultureInfo.InvariantCulture))
            using (JsonTextWriter json = new JsonTextWriter(writer))
            {
                CreateSerializer().Serialize(json, value);
                json.Flush();
                return builder.ToString();
            }
        }

        /// <summary>
        /// The default limit is the maximum, so callers pass a smaller value for tighter bounds.
        /// </summary>
        public static T Deserialize<T>(string json, int maximumBytes = MaximumInputBytes)
        {
            // Parse with ParseObject's safety checks, then convert from the
            // already-validated token tree.
            return ParseObject(json, maximumBytes).ToObject<T>(CreateSerializer());
        }

        public static byte[] Encode<T>(T value, int maximumBytes)
        {
            return Encode(Serialize(value), maximumBytes);
        }

        /// <summary>
        /// The limit counts UTF-8 bytes, not characters. For example "é" is 2 bytes, so it fails
        /// with a limit of 1. Null text is rejected in the same way as oversized text.
        /// </summary>
        public static byte[] Encode(string json, int maximumBytes)
        {
            ValidateLimit(maximumBytes);
            if (json == null || Utf8.GetByteCount(json) > maximumBytes)
            {
                throw new InvalidDataException("The extension JSON exceeds its permitted byte limit.");
            }
            return Utf8.GetBytes(json);
        }

        /// <summary>
        /// Valid lengths run from 1 up to and including maximumBytes, so an empty array is rejected
        /// even though it is within the limit.
        /// </summary>
        public static string Decode(byte[] bytes, int maximumBytes)
        {
            ValidateLimit(maximumBytes);
            if (bytes == null || bytes.Length == 0 || bytes.Length > maximumBytes)
            {
                throw new InvalidDataException("The extension JSON has an invalid byte length.");
            }
            // Invalid UTF-8 propagates as DecoderFallbackException rather than being
            // silently replaced with U+FFFD characters.
            return Utf8.GetString(bytes);
        }

        /// <summary>
        /// Whitespace-only text is rejected before parsing. The root must be a JSON object, because
        /// JObject.Load throws when the first token is not a start-object.
        /// </summary>
        public static JObject ParseObject(string json, int maximumBytes = MaximumInputBytes)
        {
            ValidateLimit(maximumBytes);
            if (string.IsNullOrWhiteSpace(json) || Utf8.GetByteCount(json) > maximumBytes)
            {
                throw new InvalidDataException("The extension JSON has an invalid byte length.");
            }

            System.Text.Json.JsonDocumentOptions documentOptions = new System.Text.Json.JsonDocumentOptions
            {
                MaxDepth = MaximumDepth
            };
            // Parse throws on malformed or too-deep input. The document is disposed at once
            // because only its success matters here.
            using (System.Text.Json.JsonDocument.Parse(json, documentOptions))
            {
                // Validate the JSON and its depth with System.Text.Json before
                // Newtonsoft constructs its LINQ object.
            }

            // The reader repeats the depth limit and date handling so the Newtonsoft load follows
            // the same rules as the pre-parse.
            using (StringReader stringReader = new StringReader(json))
            using (JsonTextReader reader = new JsonTextReader(stringReader)
            {
                DateParseHandling = DateParseHandling.None,
                MaxDepth = MaximumDepth,
                Culture = System.Globalization.CultureInfo.InvariantCulture
            })
            {
                // Comments are loaded so that RejectMetadata can reject them.
                JObject value = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                    CommentHandling = CommentHandling.Load
                });
                // After Load consumes the root object, any further token means more content
                // follows. For example "{}{}" fails here, while trailing whitespace passes.
                if (reader.Read())
                {
                    throw new InvalidDataException("The extension JSON contains trailing content.");
                }
                RejectMetadata(value);
                return value;
            }
        }

        /// <summary>
        /// SchemaVersion must be a JSON integer equal to 1. The value 1.0 (a float token) and "1"
        /// (a string) both fail.
        /// </summary>
        public static void ValidateSchema(JObject value)
        {
            JToken schema = value["SchemaVersion"];
            if (schema == null || schema.Type != JTokenType.Integer || value.Value<long>("SchemaVersion") != 1)
            {
                throw new InvalidDataException("The extension payload schema version is missing or unsupported.");
            }
        }

        /// <summary>
        /// Checks run in order: decode, parse, protocol version 1, then RequestId. RequestId must
        /// be a string that matches requestId exactly, using an ordinal comparison, so case
        /// differences fail. Then Success must be a boolean and PayloadJson a string. The first
        /// failing check throws InvalidDataException.
        /// </summary>
        public static Integrations.ExtensionBridge.ExtensionResponseEnvelope ReadResponse(byte[] bytes, string requestId, int maximumBytes)
        {
            JObject envelope = ParseObject(Decode(bytes, maximumBytes), maximumBytes);
            JToken protocol = envelope["ProtocolVersion"];
            if (protocol == null || protocol.Type != JTokenType.Integer || envelope.Value<long>("ProtocolVersion") != 1)
            {
                throw new InvalidDataException("The extension envelope version is missing or unsupported.");
            }
            JToken response = envelope["RequestId"];
            if (response == null || response.Type != JTokenType.String ||
                !string.Equals(envelope.Value<string>("RequestId"), requestId, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The extension response does not match the request.");
            }
            // Only the presence and types of these two fields are checked; the value of Success is
            // left to the caller.
            JToken success = envelope["Success"];
            JToken payload = envelope["PayloadJson"];
            if (success == null || success.Type != JTokenType.Boolean ||
                payload == null || payload.Type != JTokenType.String)
            {
                throw new InvalidDataException("The extension response envelope is incomplete.");
            }
            // Nested payload JSON is independently size/schema checked.
            ValidateSchema(ParseObject(envelope.Value<string>("PayloadJson"), maximumBytes));
            return envelope.ToObject<Integrations.ExtensionBridge.ExtensionResponseEnvelope>(CreateSerializer());
        }

        /// <summary>
        /// Accepts 1 through 268435456. Both 0 and 268435457 throw ArgumentOutOfRangeException.
        /// </summary>
        public static void ValidateLimit(int maximumBytes)
        {
            if (maximumBytes < 1 || maximumBytes > MaximumInputBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            }
        }

        /// <summary>
        /// Walks the whole token tree recursively; its depth is already bounded by MaximumDepth.
        /// </summary>
        private static void RejectMetadata(JToken value)
        {
            if (value.Type == JTokenType.Comment)
            {
                throw new InvalidDataException("Comments are not part of the extension JSON contract.");
            }
            // Any property at any depth whose name starts with '$' is refused, for example "$type"
            // or "$id". Because a JProperty is itself a container, its value is also visited
            // below.
            if (value is JProperty property && property.Name.StartsWith("$", StringComparison.Ordinal))
            {
                throw new InvalidDataException("JSON runtime metadata is not permitted in the extension contract.");
            }
            if (value is JContainer container)
            {
                foreach (JToken child in container.Children())
                {
                    RejectMetadata(child);
                }
            }
        }

        /// <summary>
        /// Writes no byte-order mark. The second argument makes decoding throw on invalid bytes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    }

    /// <summary>
    /// Extension bridge transport failure.
    /// </summary>
    public sealed class ExtensionBridgeTransportException : IOException
    {
        /// <summary>
        /// requestMayHaveBeenDispatched records whether the failure happened after the request
        /// could have reached the extension.
        /// </summary>
        public ExtensionBridgeTransportException(string message, string code, bool requestMayHaveBeenDispatched)
            : base(message)
        {
            Code = code;
            RequestMayHaveBeenDispatched = requestMayHaveBeenDispatched;
        }

        public string Code { get; }

        public bool RequestMayHaveBeenDispatched { get; }

        /// <summary>
        /// "Unknown" when the request may have been dispatched, otherwise "NotStarted".
        /// </summary>
        public string ExecutionState => RequestMayHaveBeenDispatched ? "Unknown" : "NotStarted";
    }
}
