/*
 * Scans a workflow export for credential material and sorts the findings into two lists: values
 * that are stored in the export, and content that could not be checked and needs review. Each
 * finding is an activity id, a field path and a reason. Analyze decodes the bytes strictly and
 * parses the JSON, noting comments and rejecting duplicate names, then hands the root object to a
 * Scan. The Scan first gathers every set-variable definition and then walks each activity.
 * Per-type field rules send passwords, OAuth settings, headers and connection strings to dedicated
 * checks, and every other non-blank value, unknown type or code is reported unchecked. References
 * of the form ${NAME} are followed through the gathered variables up to a fixed depth, and one
 * shared set drops repeated findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Classifies credential material in a workflow export. All findings contain
    /// locations and classifications, never secret text.
    /// </summary>
    public static class WorkflowExportCredentialAnalyzer
    {
        /// <summary>
        /// Assembly name that, like an empty assembly part, marks a $type as a workflow settings
        /// type whose fields can be looked up in the catalogue.
        /// </summary>
        private const string WorkflowAssembly = "DravaZoWorkflow";
        /// <summary>
        /// Type whose nodes define workflow variables; CollectVariables reads VariableName,
        /// FromPath, FromDirection and the sample fields from these nodes.
        /// </summary>
        private const string SetVariableType = "DravaZo.Functions.Settings.CreateVariableTransformerAction";
        /// <summary>
        /// Custom activity containers have their Parameters checked against the purpose callback,
        /// so their parameter values can be classified as secrets or connection strings.
        /// </summary>
        private const string CustomActivityType = "DravaZo.Functions.Settings.Activities.CustomActivityContainerSetting";
        /// <summary>
        /// Custom transformers also have Parameters, but only variable-sourced paths with literal
        /// text are reported for them.
        /// </summary>
        private const string CustomTransformerType = "DravaZo.Functions.Settings.CustomTransformerAction";
        /// <summary>
        /// Direction value that means a field is built from variables and literal text rather than
        /// read from a message. ReadInteger also maps the string "variable" to it, and it is the
        /// fallback when FromDirection is missing.
        /// </summary>
        private const int VariableDirection = 2;
        /// <summary>
        /// DataProvider value that switches database connection strings to ODBC parsing, where
        /// values are quoted with braces instead of quote marks.
        /// </summary>
        private const int OdbcProvider = 3;
        /// <summary>
        /// Bounds how many variable hops FollowVariable takes, so variables that refer to each
        /// other in a cycle end in an unchecked finding instead of endless recursion.
        /// </summary>
        private const int MaximumVariableDepth = 8;

        /// <summary>
        /// Analyses workflow export bytes, which must be strict UTF-8.
        /// </summary>
        /// <param name="payload">Workflow export bytes.</param>
        /// <param name="options">Optional analysis context.</param>
        /// <returns>Locations and classifications of the findings.</returns>
        public static WorkflowExportCredentialAnalysis Analyze(byte[] payload, WorkflowExportCredentialOptions options = null)
        {
            string json;
            // The second argument makes invalid byte sequences throw instead of being replaced, so
            // malformed input is reported unreadable rather than scanned as altered text.
            // GetString keeps a leading byte order mark as U+FEFF, and the string overload trims
            // it.
            var encoding = new UTF8Encoding(false, true);
            try
            {
                // A null payload becomes empty text, which then fails to load as an object and is
                // reported unreadable.
                json = encoding.GetString(payload ?? new byte[0]);
            }
            catch (DecoderFallbackException)
            {
                return Unreadable();
            }

            return Analyze(json, options);
        }

        /// <summary>
        /// Analyses workflow export JSON.
        /// </summary>
        /// <param name="json">Workflow export JSON.</param>
        /// <param name="options">Optional analysis context.</param>
        /// <returns>Locations and classifications of the findings.</returns>
        public static WorkflowExportCredentialAnalysis Analyze(string json, WorkflowExportCredentialOptions options = null)
        {
            JObject root;
            bool hasComments = false;

            try
            {
                // Leading byte order marks, NUL characters and whitespace are removed before
                // either reader sees the text.
                string text = (json ?? string.Empty).TrimStart('\uFEFF', '\0', ' ', '\t', '\r', '\n');
                // The first pass only detects comments, which the object loader would otherwise
                // drop without trace. DateParseHandling.None keeps date-like strings as strings,
                // so ReadString and the string checks still see them.
                var commentScan = new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None };
                using (commentScan)
                {
                    while (commentScan.Read())
                    {
                        // Once a comment is seen the flag stays set, but the loop still reads to
                        // the end, so malformed JSON anywhere throws here as well.
                        hasComments = hasComments || commentScan.TokenType == JsonToken.Comment;
                    }
                }

                var reader = new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None };
                using (reader)
                {
                    // A non-object root or empty text throws a JsonException and ends as
                    // unreadable.
                    root = JObject.Load(reader, new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                }
            }
            catch (JsonException)
            {
                return Unreadable();
            }

            // A fresh Scan per call holds all per-document state, so calls never share findings or
            // variables.
            var scan = new Scan(options);
            scan.VisitDocument(root, hasComments);
            return scan.Finish();
        }

        /// <summary>
        /// Builds the result for input that cannot be analysed: no stored findings and a single
        /// document-level unchecked finding with an empty id and an empty field.
        /// </summary>
        private static WorkflowExportCredentialAnalysis Unreadable()
        {
            return new WorkflowExportCredentialAnalysis(new List<WorkflowExportCredentialFinding>(), new List<WorkflowExportCredentialFinding>
            {
                new WorkflowExportCredentialFinding(Guid.Empty, string.Empty, WorkflowExportCredentialReason.UnreadablePayload)
            });
        }

        // ----------------------------------------------------------------- document and type identity

        private enum TypeKind
        {
            /// <summary>
            /// No $type property at all; such objects are walked like framework objects, with no
            /// field rules.
            /// </summary>
            None,
            /// <summary>
            /// Empty assembly part or the workflow assembly; the type name is then looked up in the
            /// catalogue.
            /// </summary>
            Workflow,
            /// <summary>
            /// Known data or runtime assembly, or any assembly starting with "System."; walked
            /// without field rules.
            /// </summary>
            Framework,
            /// <summary>
            /// Non-string $type or unknown assembly; VisitObject reports the object and does not
            /// descend into it.
            /// </summary>
            Unrecognized
        }

        /// <summary>
        /// Splits an assembly-qualified $type into type name and assembly. Commas inside square
        /// brackets belong to generic arguments and are skipped, so "A.B[[C, D]], Asm, Version=1"
        /// yields the type "A.B[[C, D]]" and the assembly "Asm".
        /// </summary>
        private static TypeKind ReadType(JObject obj, out string typeName)
        {
            typeName = null;
            JToken token = obj["$type"];
            if (token == null)
            {
                return TypeKind.None;
            }
            if (token.Type != JTokenType.String)
            {
                return TypeKind.Unrecognized;
            }

            string value = (string)token;
            var parts = new List<string>();
            int start = 0;
            int depth = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '[')
                {
                    depth++;
                }
                else if (value[i] == ']')
                {
                    depth--;
                }
                else if (value[i] == ',' && depth == 0)
                {
                    // Only commas at bracket depth zero separate the type name, the assembly name
                    // and any version or culture parts.
                    parts.Add(value.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            parts.Add(value.Substring(start).Trim());

            // There is always at least one part, because the tail after the last comma is added
            // even for text without commas.
            typeName = parts[0];
            string assembly = parts.Count > 1 ? parts[1] : string.Empty;
            if (assembly.Length == 0 || string.Equals(assembly, WorkflowAssembly, StringComparison.Ordinal))
            {
                return TypeKind.Workflow;
            }

            return DataAssemblies.Contains(assembly) || assembly.StartsWith("System.", StringComparison.Ordinal)
                ? TypeKind.Framework
                : TypeKind.Unrecognized;
        }

        // ----------------------------------------------------------------- field rules

        private enum FieldRule
        {
            /// <summary>
            /// The value is a secret, and a pure ${NAME} reference in it is not expanded, so it
            /// cannot be followed.
            /// </summary>
            SecretWithoutSubstitution,
            /// <summary>
            /// An object whose ClientSecret may be text, references or a variable name, and whose
            /// other members must be known non-credential settings.
            /// </summary>
            OAuthSettings,
            /// <summary>
            /// A header list whose credential headers are treated as secrets and whose unknown
            /// headers with literal text are reported.
            /// </summary>
            Headers,
            /// <summary>
            /// A connection string parsed with standard or ODBC quoting, depending on the owner's
            /// DataProvider.
            /// </summary>
            DatabaseConnectionString,
            /// <summary>
            /// A connection string parsed without any quoting or escaped equals signs.
            /// </summary>
            ServiceBusConnectionString
        }

        /// <summary>
        /// HTTP senders and HTTP editor settings share these rules, so a change here affects both.
        /// </summary>
        private static readonly Dictionary<string, FieldRule> HttpSenderFields = new Dictionary<string, FieldRule>
        {
            { "Password", FieldRule.SecretWithoutSubstitution },
            { "ProxyPassword", FieldRule.SecretWithoutSubstitution },
            { "OAuthSettings", FieldRule.OAuthSettings },
            { "Headers", FieldRule.Headers }
        };

        private static readonly Dictionary<string, FieldRule> WebServiceSenderFields = new Dictionary<string, FieldRule>
        {
            { "Password", FieldRule.SecretWithoutSubstitution },
            { "ProxyPassword", FieldRule.SecretWithoutSubstitution }
        };

        /// <summary>
        /// Field rules shared by the HTTP and web service receivers.
        /// </summary>
        private static readonly Dictionary<string, FieldRule> ListenerFields = new Dictionary<string, FieldRule>
        {
            { "AuthenticationPassword", FieldRule.SecretWithoutSubstitution },
            { "CertificatePassword", FieldRule.SecretWithoutSubstitution }
        };

        private static readonly Dictionary<string, FieldRule> DatabaseFields = new Dictionary<string, FieldRule>
        {
            { "ConnectionString", FieldRule.DatabaseConnectionString }
        };

        private static readonly Dictionary<string, FieldRule> ServiceBusFields = new Dictionary<string, FieldRule>
        {
            { "ConnectionString", FieldRule.ServiceBusConnectionString }
        };

        /// <summary>
        /// Maps workflow type names to their field rules. Any workflow type missing from this map
        /// is reported as an unrecognized type, while its properties are still walked.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, FieldRule>> Catalogue =
            new Dictionary<string, Dictionary<string, FieldRule>>(StringComparer.Ordinal)
            {
                { "DravaZo.Functions.Settings.Senders.HttpSenderSetting", HttpSenderFields },
                { "DravaZo.Functions.Settings.EditorSendingBehaviours.HttpEditorSetting", HttpSenderFields },
                { "DravaZo.Functions.Settings.Senders.WebServiceSenderSetting", WebServiceSenderFields },
                { "DravaZo.Functions.Settings.Senders.WebServiceEditorSetting", WebServiceSenderFields },
                { "DravaZo.Functions.Settings.Receivers.HttpReceiverSetting", ListenerFields },
                { "DravaZo.Functions.Settings.Receivers.WebServiceReceiverSetting", ListenerFields },
                { "DravaZo.Functions.Settings.Senders.DatabaseSenderSetting", DatabaseFields },
                { "DravaZo.Functions.Settings.Receivers.DatabaseReceiverSetting", DatabaseFields },
                { "DravaZo.Functions.Settings.Senders.AzureServiceBusSenderSetting", ServiceBusFields },
                { "DravaZo.Functions.Settings.Receivers.AzureServiceBusReceiverSetting", ServiceBusFields }
            };

        /// <summary>
        /// Assemblies whose types are treated as framework data; ReadType also accepts any assembly
        /// name starting with "System.".
        /// </summary>
        private static readonly HashSet<string> DataAssemblies = new HashSet<string>(StringComparer.Ordinal)
        {
            "mscorlib", "System.Private.CoreLib", "System", "netstandard", "Newtonsoft.Json", "DravaZoIntegrations",
            "IntegrationHost.Types", "IntegrationHost.Server", "DravaZoIntegrationHost", "DravaZo"
        };

        /// <summary>
        /// OAuth members that hold settings rather than credentials. Any other non-null member
        /// except ClientSecret is reported unchecked.
        /// </summary>
        private static readonly HashSet<string> OAuthNonCredentialMembers = new HashSet<string>(StringComparer.Ordinal)
        {
            "$type", "GrantType", "TokenEndpoint", "ClientId", "Scope", "ResourceOrAudience",
            "ResourceParameterType", "ClientAuthenticationStyle", "ExpirySkewSeconds"
        };

        /// <summary>
        /// Top-level document members that are expected; any other non-null member is reported as
        /// unknown file metadata.
        /// </summary>
        private static readonly HashSet<string> EnvelopeMembers = new HashSet<string>(StringComparer.Ordinal)
        {
            "Comments", "Modified", "ImportedDate", "Name", "WorkflowId", "WorkflowPattern", "WorkflowRevision",
            "RevisionNumber", "ReferencedGlobalVariables", "ReferencedLookupTables", "ReferencedDataTables",
            "ReferenceAnalysisSchema", "ReferencedGlobalVariablesComplete", "ReferencedLookupTablesComplete",
            "ReferencedDataTablesComplete"
        };

        /// <summary>
        /// Matched against NormalizeKey output, so entries are lower case with single spaces:
        /// "Account   Key" normalizes to "account key" and matches.
        /// </summary>
        private static readonly HashSet<string> ConnectionCredentialKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "password", "pwd", "proxy password", "ssl password", "sslpassword", "password1", "password2",
            "password3", "jet oledb:database password", "jet oledb:new database password", "accountkey",
            "account key", "sharedaccesskey", "sharedaccesssignature", "sharedsecretvalue", "clientsecret",
            "client secret", "accesstoken", "access token", "apikey", "api key"
        };

        /// <summary>
        /// Case-insensitive; values of these headers are classified as secrets.
        /// </summary>
        private static readonly HashSet<string> CredentialHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Authorization", "Proxy-Authorization", "X-Api-Key", "Api-Key", "X-Auth-Token", "X-Access-Token",
            "Ocp-Apim-Subscription-Key", "X-Functions-Key"
        };

        /// <summary>
        /// Headers never reported; headers on neither list are reported only when their value has
        /// literal text.
        /// </summary>
        private static readonly HashSet<string> NonCredentialHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Accept", "Accept-Charset", "Accept-Encoding", "Accept-Language", "Cache-Control", "Connection",
            "Content-Encoding", "Content-Language", "Content-Type", "Expect", "Host", "If-Match", "If-Modified-Since",
            "If-None-Match", "Origin", "Pragma", "Prefer", "Referer", "SOAPAction", "User-Agent", "X-Correlation-ID",
            "X-Request-ID", "X-Requested-With"
        };

        // ----------------------------------------------------------------- scan

        private sealed class Scan
        {
            /// <summary>
            /// Null when the options give no global names; every ClientSecret name that is not a
            /// workflow variable is then reported as unconfirmed.
            /// </summary>
            private readonly HashSet<string> globalNames;
            /// <summary>
            /// Optional callback taking an activity id and a parameter name and returning "Secret",
            /// "ConnectionString", "Text" or anything else.
            /// </summary>
            private readonly Func<Guid, string, string> customParameterPurpose;
            private readonly List<WorkflowExportCredentialFinding> stored = new List<WorkflowExportCredentialFinding>();
            private readonly List<WorkflowExportCredentialFinding> uncheckedContent = new List<WorkflowExportCredentialFinding>();
            /// <summary>
            /// Keys already reported, shared by both lists, so a given id, field and reason is
            /// recorded only once even when several references lead to it.
            /// </summary>
            private readonly HashSet<string> reported = new HashSet<string>(StringComparer.Ordinal);

            // Variable-name matching is deliberately case-insensitive and each name accumulates every definition.
            private readonly Dictionary<string, List<VariableDefinition>> variables =
                new Dictionary<string, List<VariableDefinition>>(StringComparer.OrdinalIgnoreCase);

            internal Scan(WorkflowExportCredentialOptions options)
            {
                if (options?.GlobalVariableNames != null)
                {
                    // Blank names are dropped and the rest trimmed, matching how OAuthClientSecret
                    // trims the name it looks up.
                    globalNames = new HashSet<string>(
                        options.GlobalVariableNames.Where(name => !string.IsNullOrWhiteSpace(name)).Select(name => name.Trim()),
                        StringComparer.OrdinalIgnoreCase);
                }

                customParameterPurpose = options?.CustomParameterPurpose;
            }

            internal WorkflowExportCredentialAnalysis Finish()
            {
                return new WorkflowExportCredentialAnalysis(stored, uncheckedContent);
            }

            /// <summary>
            /// Must be called once per Scan before Finish; it collects variables before visiting
            /// activities, so references resolve even to variables defined later in the pattern.
            /// </summary>
            internal void VisitDocument(JObject document, bool hasComments)
            {
                if (hasComments)
                {
                    // Comments are reported once for the whole document with an empty id and
                    // field, since the loader drops them and their location is lost.
                    Unchecked(Guid.Empty, string.Empty, WorkflowExportCredentialReason.UnclassifiedProperty);
                }

                foreach (JProperty property in document.Properties())
                {
                    if (!EnvelopeMembers.Contains(property.Name) && property.Value.Type != JTokenType.Null)
                    {
                        Unchecked(Guid.Empty, property.Name, WorkflowExportCredentialReason.UnknownFileMetadata);
                    }
                }

                // Accepts a plain array or an object wrapping the array in "$values"; anything
                // else stops the scan with an unreadable finding.
                JArray pattern = AsArray(document["WorkflowPattern"]);
                if (pattern == null)
                {
                    Unchecked(Guid.Empty, "WorkflowPattern", WorkflowExportCredentialReason.UnreadablePayload);
                    return;
                }

                CollectVariables(pattern);
                for (int index = 0; index < pattern.Count; index++)
                {
                    // Each activity must be an object; a scalar or an array in the pattern is
                    // reported by its index and skipped.
                    JObject activity = pattern[index] as JObject;
                    if (activity == null)
                    {
                        Unchecked(Guid.Empty, "WorkflowPattern[" + index.ToString() + "]", WorkflowExportCredentialReason.UnreadablePayload);
                        continue;
                    }

                    Guid id;
                    // A missing or malformed Id falls back to the empty Guid, so findings from
                    // such activities share that id.
                    if (!Guid.TryParse(ReadString(activity["Id"]), out id))
                    {
                        id = Guid.Empty;
                    }

                    // Activity-level paths start as null, so its fields are reported by their bare
                    // property names.
                    VisitObject(activity, id, null);
                }
            }

            private void CollectVariables(JArray pattern)
            {
                // Walks every nested object, not only top-level activities, so set-variable
                // actions anywhere in the pattern are collected.
                foreach (JObject node in pattern.Descendants().OfType<JObject>())
                {
                    string typeName;
                    if (ReadType(node, out typeName) != TypeKind.Workflow || typeName != SetVariableType)
                    {
                        continue;
                    }

                    string name = ReadString(node["VariableName"]);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // A missing FromDirection counts as variable-sourced, so FromMessage is true
                    // only when a different direction is stated.
                    var definition = new VariableDefinition
                    {
                        Text = ReadString(node["FromPath"]),
                        FromMessage = ReadInteger(node["FromDirection"], VariableDirection) != VariableDirection,
                        Sample = ReadString(node["SampleVariableValue"]),
                        SampleIsDefault = ReadBoolean(node["SampleValueIsDefaultValue"])
                    };

                    List<VariableDefinition> definitions;
                    // Names are trimmed and compared case-insensitively, and a repeated name adds
                    // another definition instead of replacing the first.
                    if (!variables.TryGetValue(name.Trim(), out definitions))
                    {
                        variables.Add(name.Trim(), definitions = new List<VariableDefinition>());
                    }
                    definitions.Add(definition);
                }
            }

            /// <summary>
            /// One set-variable definition: its path text, whether it is read from a message, and
            /// its optional sample value and whether that sample is the default.
            /// </summary>
            private sealed class VariableDefinition
            {
                public string Text;
                public bool FromMessage;
                public string Sample;
                public bool SampleIsDefault;
            }

            // --------------------------------------------------------- neutral JSON visiting

            private void Visit(JToken token, Guid id, string path)
            {
                // Objects and arrays are walked; non-null plain values are reported, and a value
                // VisitObject already reported is dropped by the shared dedupe set.
                JValue scalar = token as JValue;
                if (scalar != null && scalar.Type != JTokenType.Null
                    && (scalar.Type != JTokenType.String || !IsBlank((string)scalar)))
                {
                    Unchecked(id, path, WorkflowExportCredentialReason.UnclassifiedProperty);
                    return;
                }

                JObject obj = token as JObject;
                if (obj != null)
                {
                    VisitObject(obj, id, path);
                    return;
                }

                JArray array = token as JArray;
                if (array != null)
                {
                    for (int index = 0; index < array.Count; index++)
                    {
                        // Array elements extend the path with an index, for example "Items[2]"; an
                        // array at a null path gives "[2]".
                        Visit(array[index], id, (path ?? string.Empty) + "[" + index.ToString() + "]");
                    }
                }
            }

            /// <summary>
            /// Classifies one object and each of its properties, then recurses through Visit for
            /// nested objects and arrays.
            /// </summary>
            private void VisitObject(JObject obj, Guid id, string path)
            {
                string typeName;
                TypeKind kind = ReadType(obj, out typeName);
                if (kind == TypeKind.Unrecognized)
                {
                    Unchecked(id, path, WorkflowExportCredentialReason.UnrecognizedType);
                    return;
                }

                Dictionary<string, FieldRule> rules = null;
                if (kind == TypeKind.Workflow && !Catalogue.TryGetValue(typeName, out rules))
                {
                    // The object is reported but, unlike an unrecognized type, its properties are
                    // still walked without rules.
                    Unchecked(id, path, WorkflowExportCredentialReason.UnrecognizedType);
                }

                bool customActivity = kind == TypeKind.Workflow && typeName == CustomActivityType;
                bool customTransformer = kind == TypeKind.Workflow && typeName == CustomTransformerType;

                foreach (JProperty property in obj.Properties())
                {
                    // $type was already read by ReadType and must not be reported as an
                    // unclassified string.
                    if (property.Name == "$type")
                    {
                        continue;
                    }

                    string fieldPath = path == null ? property.Name : path + "." + property.Name;
                    FieldRule rule;
                    if (rules != null && rules.TryGetValue(property.Name, out rule))
                    {
                        // A catalogued field goes only to its rule and is not also walked or
                        // reported as unclassified.
                        Apply(rule, id, fieldPath, property.Value, obj);
                    }
                    else if ((customActivity || customTransformer) && property.Name == "Parameters")
                    {
                        CustomParameters(id, fieldPath, property.Value, customActivity);
                    }
                    else if (property.Value.Type == JTokenType.String)
                    {
                        string value = (string)property.Value;
                        // Non-blank Code and TraceCode values are reported as executable code
                        // rather than as unclassified text.
                        if (property.Name == "Code" || property.Name == "TraceCode")
                        {
                            if (!IsBlank(value))
                            {
                                Unchecked(id, fieldPath, WorkflowExportCredentialReason.ExecutableCode);
                            }
                        }
                        else if (!IsBlank(value))
                        {
                            Unchecked(id, fieldPath, WorkflowExportCredentialReason.UnclassifiedProperty);
                        }
                    }
                    else
                    {
                        // Every non-null number, boolean or other scalar that is not a string is
                        // reported, because no rule covers it.
                        if (property.Value is JValue && property.Value.Type != JTokenType.Null)
                        {
                            Unchecked(id, fieldPath, WorkflowExportCredentialReason.UnclassifiedProperty);
                        }
                        Visit(property.Value, id, fieldPath);
                    }
                }
            }

            private void Apply(FieldRule rule, Guid id, string field, JToken value, JObject owner)
            {
                switch (rule)
                {
                    case FieldRule.SecretWithoutSubstitution:
                        // substitutes is false, so a pure reference here ends as
                        // ReferenceNotSubstituted instead of being followed.
                        Secret(id, field, ReadText(id, field, value), false, 0);
                        break;

                    case FieldRule.OAuthSettings:
                        OAuthSettings(id, field, value);
                        break;

                    case FieldRule.Headers:
                        Headers(id, field, value);
                        break;

                    case FieldRule.DatabaseConnectionString:
                        // The syntax is chosen per owning object: DataProvider 3 or the string
                        // "Odbc" gives ODBC parsing, anything else, including a missing value,
                        // gives standard parsing.
                        ConnectionString(id, field, ReadText(id, field, value),
                            ReadInteger(owner["DataProvider"], -1) == OdbcProvider ? ConnectionSyntax.Odbc : ConnectionSyntax.Standard, 0);
                        break;

                    case FieldRule.ServiceBusConnectionString:
                        ConnectionString(id, field, ReadText(id, field, value), ConnectionSyntax.Plain, 0);
                        break;
                }
            }

            /// <summary>
            /// Returns the string, or null for a missing or null value; any other token type is
            /// reported unchecked and yields null, which the callers treat as nothing to check.
            /// </summary>
            private string ReadText(Guid id, string field, JToken value)
            {
                if (value == null || value.Type == JTokenType.Null)
                {
                    return null;
                }
                if (value.Type != JTokenType.String)
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.UnclassifiedProperty);
                    return null;
                }
                return (string)value;
            }

            /// <summary>
            /// Missing or null settings are fine; a non-object value is reported, since its members
            /// cannot be checked.
            /// </summary>
            private void OAuthSettings(Guid id, string field, JToken value)
            {
                if (value == null || value.Type == JTokenType.Null)
                {
                    return;
                }
                JObject obj = value as JObject;
                if (obj == null)
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.UnclassifiedProperty);
                    return;
                }

                foreach (JProperty property in obj.Properties())
                {
                    string childField = field + "." + property.Name;
                    if (property.Name == "ClientSecret")
                    {
                        OAuthClientSecret(id, childField, ReadText(id, childField, property.Value));
                    }
                    else if (!OAuthNonCredentialMembers.Contains(property.Name) && property.Value.Type != JTokenType.Null)
                    {
                        Unchecked(id, childField, WorkflowExportCredentialReason.UnclassifiedProperty);
                    }
                }
            }

            /// <summary>
            /// A blank secret is ignored. A ClientSecret with ${...} markers goes to Secret with
            /// substitution; otherwise the trimmed text is treated as a variable name.
            /// </summary>
            private void OAuthClientSecret(Guid id, string field, string text)
            {
                if (IsBlank(text))
                {
                    return;
                }

                // Text holding a reference marker is handled as a secret. Any other text is a variable name, trimmed as token lookup
                // trims it.
                List<string> references;
                SplitText(text, out references);
                if (references.Count > 0)
                {
                    Secret(id, field, text, true, 0);
                    return;
                }

                string name = text.Trim();
                if (variables.ContainsKey(name))
                {
                    // Known variables are followed at depth zero; a name that is only a global
                    // variable is accepted without a finding.
                    FollowVariable(id, field, name, false, ConnectionSyntax.Standard, 0);
                }
                else if (globalNames == null || !globalNames.Contains(name))
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.UnconfirmedSecretName);
                }
            }

            private void Headers(Guid id, string field, JToken value)
            {
                if (value == null || value.Type == JTokenType.Null)
                {
                    return;
                }

                // Headers may be a plain array or an object wrapping it in "$values".
                JArray headers = AsArray(value);
                if (headers == null)
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.UnclassifiedProperty);
                    return;
                }

                for (int index = 0; index < headers.Count; index++)
                {
                    string headerField = field + "[" + index.ToString() + "]";
                    JObject header = headers[index] as JObject;
                    if (header == null)
                    {
                        Unchecked(id, headerField, WorkflowExportCredentialReason.UnclassifiedHeader);
                        continue;
                    }

                    // Headers whose value is read from a message are skipped; a missing
                    // FromDirection counts as variable-sourced and is checked.
                    if (ReadInteger(header["FromDirection"], VariableDirection) != VariableDirection)
                    {
                        continue;
                    }

                    string headerValue = ReadString(header["Value"]);
                    if (IsBlank(headerValue))
                    {
                        continue;
                    }

                    // A missing or non-string name becomes empty, which matches no list, so its
                    // value is reported only when it has literal text.
                    string name = (ReadString(header["Name"]) ?? string.Empty).Trim();
                    // A marker in the name could expand to Authorization or a custom credential header at send time, so the
                    // header cannot be classified by its name.
                    if (name.IndexOf("${", StringComparison.Ordinal) >= 0)
                    {
                        Unchecked(id, headerField, WorkflowExportCredentialReason.UnclassifiedHeader);
                    }
                    else if (IsCredentialHeader(name))
                    {
                        if (IsAuthorizationHeader(name))
                        {
                            // For "Bearer ${Token}" this leaves " ${Token}", whose only content is
                            // a reference, so Secret follows Token instead of counting "Bearer" as
                            // literal secret text.
                            headerValue = WithoutAuthorizationScheme(headerValue);
                        }
                        Secret(id, headerField, headerValue, true, 0);
                    }
                    else if (!NonCredentialHeaders.Contains(name) && HasLiteral(headerValue))
                    {
                        Unchecked(id, headerField, WorkflowExportCredentialReason.UnclassifiedHeader);
                    }
                }
            }

            private static bool IsCredentialHeader(string name)
            {
                return CredentialHeaders.Contains(name);
            }

            private static bool IsAuthorizationHeader(string name)
            {
                return string.Equals(name, "Authorization", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "Proxy-Authorization", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Returns the original value unchanged when there is no whitespace after the first
            /// word, when the text starts with whitespace, or when the first word has characters
            /// other than letters, digits and - . _ ~ +.
            /// </summary>
            private static string WithoutAuthorizationScheme(string value)
            {
                // Drops a leading token-like scheme such as `Bearer` or `Basic` so only the credential part is classified.
                string text = value.Trim();
                int end = 0;
                while (end < text.Length && !char.IsWhiteSpace(text[end]))
                {
                    end++;
                }
                if (end == 0 || end >= text.Length)
                {
                    return value;
                }
                for (int index = 0; index < end; index++)
                {
                    char current = text[index];
                    if (!char.IsLetterOrDigit(current) && current != '-' && current != '.' && current != '_' && current != '~' && current != '+')
                    {
                        return value;
                    }
                }
                // The returned remainder keeps its leading whitespace, which SplitText treats as
                // blank rather than literal.
                return text.Substring(end);
            }

            /// <summary>
            /// Checks the Parameters object of a custom activity or transformer, reporting each
            /// entry under a path such as "Parameters[Name]".
            /// </summary>
            private void CustomParameters(Guid id, string field, JToken value, bool activity)
            {
                if (value == null || value.Type == JTokenType.Null)
                {
                    return;
                }

                JObject parameters = value as JObject;
                if (parameters == null)
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.CustomParameter);
                    return;
                }

                foreach (JProperty property in parameters.Properties())
                {
                    if (property.Name == "$type")
                    {
                        continue;
                    }

                    JObject container = property.Value as JObject;
                    // The display name prefers the container's ParameterName and falls back to the
                    // property key.
                    string name = container == null ? property.Name : ReadString(container["ParameterName"]) ?? property.Name;
                    string childField = field + "[" + name + "]";

                    if (container == null)
                    {
                        // A root value is not a parameter container and therefore has no purpose announced. Keep its contents masked.
                        if (property.Value.Type != JTokenType.Null)
                        {
                            Unchecked(id, childField, WorkflowExportCredentialReason.CustomParameter);
                        }
                        continue;
                    }

                    if (!activity)
                    {
                        // For transformers only a variable-sourced path with literal text is reported; a marker-only `${NAME}` is left alone.
                        if (ReadInteger(container["FromDirection"], VariableDirection) == VariableDirection
                            && HasLiteral(ReadString(container["FromPath"])))
                        {
                            Unchecked(id, childField, WorkflowExportCredentialReason.CustomParameter);
                        }
                        continue;
                    }

                    string text = ReadString(container["Value"]);
                    // Without a callback the purpose is null, so any parameter with literal text
                    // is reported.
                    string purpose = customParameterPurpose == null ? null : customParameterPurpose(id, name);
                    if (string.Equals(purpose, "Secret", StringComparison.OrdinalIgnoreCase))
                    {
                        Secret(id, childField, text, true, 0);
                    }
                    else if (string.Equals(purpose, "ConnectionString", StringComparison.OrdinalIgnoreCase))
                    {
                        ConnectionString(id, childField, text, ConnectionSyntax.Standard, 0);
                    }
                    else if (!string.Equals(purpose, "Text", StringComparison.OrdinalIgnoreCase) && HasLiteral(text))
                    {
                        Unchecked(id, childField, WorkflowExportCredentialReason.CustomParameter);
                    }
                }
            }

            /// <summary>
            /// Classifies secret text. depth is the number of variable hops already taken, and
            /// substitutes says whether ${NAME} references are expanded for this field.
            /// </summary>
            private void Secret(Guid id, string field, string text, bool substitutes, int depth)
            {
                if (text == null || text.Length == 0)
                {
                    return;
                }

                // Literal or blank text is stored; pure references are followed to their variables where substitution applies.
                List<string> references;
                if (SplitText(text, out references) || IsBlank(text))
                {
                    // Mixed text such as "abc${X}" is stored as LiteralCombinedWithReference, plain or
                    // whitespace-only text as LiteralCredential, and any literal found after following
                    // a variable as LiteralWorkflowVariable.
                    Stored(id, field, depth > 0 ? WorkflowExportCredentialReason.LiteralWorkflowVariable
                        : references.Count > 0 ? WorkflowExportCredentialReason.LiteralCombinedWithReference : WorkflowExportCredentialReason.LiteralCredential);
                }
                else if (!substitutes)
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.ReferenceNotSubstituted);
                }
                else
                {
                    // Text made only of references, such as "${A}${B}", follows each name; unknown
                    // names are dropped silently in FollowVariable.
                    foreach (string reference in references)
                    {
                        FollowVariable(id, field, reference, false, ConnectionSyntax.Standard, depth);
                    }
                }
            }

            private void ConnectionString(Guid id, string field, string text, ConnectionSyntax syntax, int depth)
            {
                if (IsBlank(text))
                {
                    return;
                }

                List<string> references;
                // Whole-string references such as "${Conn}" are followed as connection strings;
                // "${A}${B}" has two references and is parsed below instead.
                if (!SplitText(text, out references) && references.Count == 1 && IsSingleReference(text))
                {
                    FollowVariable(id, field, references[0], true, syntax, depth);
                    return;
                }

                List<KeyValuePair<string, string>> entries;
                // On a parse failure the entries read so far are still examined after the failure
                // is reported.
                if (!TryParseConnectionString(text, syntax, out entries))
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.UnparsedConnectionString);
                }

                foreach (KeyValuePair<string, string> entry in entries)
                {
                    // Entries without a key come from items that have no equals sign; their
                    // literal text cannot be classified, while pure references are followed as
                    // connection strings.
                    if (entry.Key == null)
                    {
                        if (SplitText(entry.Value, out references))
                        {
                            Unchecked(id, field, WorkflowExportCredentialReason.UnparsedConnectionString);
                            continue;
                        }
                        foreach (string reference in references)
                        {
                            FollowVariable(id, field, reference, true, syntax, depth);
                        }
                        continue;
                    }

                    // A marker in a key could expand to a credential key, so the key cannot be
                    // classified.
                    if (entry.Key.IndexOf("${", StringComparison.Ordinal) >= 0)
                    {
                        Unchecked(id, field, WorkflowExportCredentialReason.UnparsedConnectionString);
                        continue;
                    }

                    string key = NormalizeKey(entry.Key);
                    if (ConnectionCredentialKeys.Contains(key))
                    {
                        // Only credential keys are checked; their values are followed with
                        // substitution at the current depth.
                        Secret(id, field, entry.Value, true, depth);
                    }
                }
            }

            /// <summary>
            /// Resolves a reference body to its variable definitions and classifies each one, as a
            /// connection string when connection is true and as a secret otherwise.
            /// </summary>
            private void FollowVariable(Guid id, string field, string body, bool connection, ConnectionSyntax syntax, int depth)
            {
                string name = body.Trim();
                // Bodies such as "Binding:..." or "DataTable[...]" are skipped outright, without
                // any finding.
                if (StartsWithKeyword(name, "Binding") || StartsWithKeyword(name, "DataTable"))
                {
                    return;
                }

                List<VariableDefinition> definitions;
                if (!variables.TryGetValue(name, out definitions))
                {
                    int colon = name.IndexOf(':');
                    // When the exact name is unknown, the part before the first colon is tried, so
                    // "Conn:Format" resolves to Conn; with no match the reference is dropped.
                    if (colon <= 0 || !variables.TryGetValue(name.Substring(0, colon).Trim(), out definitions))
                    {
                        return;
                    }
                }

                // The depth check follows the lookup, so an unknown name at any depth ends without
                // a finding.
                if (depth >= MaximumVariableDepth)
                {
                    Unchecked(id, field, WorkflowExportCredentialReason.UnclassifiedVariableSource);
                    return;
                }

                foreach (VariableDefinition definition in definitions)
                {
                    // A default sample is a literal stored in the export, while a non-default
                    // sample leaves the runtime source unclassified.
                    if (!string.IsNullOrEmpty(definition.Sample))
                    {
                        if (definition.SampleIsDefault && connection)
                        {
                            ConnectionString(id, field, definition.Sample, syntax, depth + 1);
                        }
                        else if (definition.SampleIsDefault)
                        {
                            Stored(id, field, WorkflowExportCredentialReason.LiteralWorkflowVariable);
                        }
                        else
                        {
                            Unchecked(id, field, WorkflowExportCredentialReason.UnclassifiedVariableSource);
                        }
                    }

                    // Only variables built from variables and literal text are followed further;
                    // message-sourced paths are never examined.
                    if (!definition.FromMessage)
                    {
                        if (connection)
                        {
                            ConnectionString(id, field, definition.Text, syntax, depth + 1);
                        }
                        else
                        {
                            Secret(id, field, definition.Text, true, depth + 1);
                        }
                    }
                }
            }

            private void Stored(Guid id, string field, WorkflowExportCredentialReason reason)
            {
                Add(stored, id, field, reason);
            }

            private void Unchecked(Guid id, string field, WorkflowExportCredentialReason reason)
            {
                Add(uncheckedContent, id, field, reason);
            }

            /// <summary>
            /// The dedupe key joins the id, the field and the reason number, so the same field may
            /// appear with different reasons, in either list.
            /// </summary>
            private void Add(List<WorkflowExportCredentialFinding> list, Guid id, string field, WorkflowExportCredentialReason reason)
            {
                if (reported.Add(id.ToString("N") + "\n" + field + "\n" + ((int)reason).ToString()))
                {
                    list.Add(new WorkflowExportCredentialFinding(id, field, reason));
                }
            }
        }

        // ----------------------------------------------------------------- text and containers

        private static JArray AsArray(JToken token)
        {
            // Returns the array itself, or the "$values" array of a wrapping object; any other
            // token, including null, gives null.
            JArray array = token as JArray;
            if (array != null)
            {
                return array;
            }
            JObject obj = token as JObject;
            return obj?["$values"] as JArray;
        }

        /// <summary>
        /// Only string tokens are read; numbers and other types give null instead of their text.
        /// </summary>
        private static string ReadString(JToken token)
        {
            return token == null || token.Type != JTokenType.String ? null : (string)token;
        }

        /// <summary>
        /// Only a missing or null token returns the fallback; integers outside the int range,
        /// unknown strings and other types all return -1, which matches no direction or provider.
        /// </summary>
        private static int ReadInteger(JToken token, int fallback)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }
            if (token.Type == JTokenType.Integer)
            {
                object value = ((JValue)token).Value;
                return value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue ? (int)(long)value : -1;
            }
            if (token.Type == JTokenType.String)
            {
                int parsed;
                string text = (string)token;
                if (int.TryParse(text, out parsed))
                {
                    return parsed;
                }
                // Direction and provider names are accepted as strings alongside their numbers.
                if (string.Equals(text, "variable", StringComparison.OrdinalIgnoreCase))
                {
                    return VariableDirection;
                }
                if (string.Equals(text, "inbound", StringComparison.OrdinalIgnoreCase))
                {
                    return 0;
                }
                if (string.Equals(text, "outbound", StringComparison.OrdinalIgnoreCase))
                {
                    return 1;
                }
                if (string.Equals(text, "Odbc", StringComparison.OrdinalIgnoreCase))
                {
                    return OdbcProvider;
                }
            }
            return -1;
        }

        private static bool ReadBoolean(JToken token)
        {
            // Only a real JSON true counts; the string "true" gives false.
            return token != null && token.Type == JTokenType.Boolean && (bool)token;
        }

        private static bool IsBlank(string text)
        {
            return string.IsNullOrWhiteSpace(text);
        }

        /// <summary>
        /// True when the text has non-blank content outside any ${...} marker; null, blank or
        /// reference-only text gives false.
        /// </summary>
        private static bool HasLiteral(string text)
        {
            List<string> references;
            return !IsBlank(text) && SplitText(text, out references);
        }

        /// <summary>
        /// Collects the body of every ${...} marker and returns whether any non-blank text lies
        /// outside them. "Bearer ${Tok}" gives true with [Tok]; "${A} ${B}" gives false with [A,
        /// B].
        /// </summary>
        private static bool SplitText(string text, out List<string> references)
        {
            references = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            bool literal = false;
            int cursor = 0;
            while (cursor < text.Length)
            {
                int start = text.IndexOf("${", cursor, StringComparison.Ordinal);
                // The reference ends at the first closing brace, so "${A${B}}" yields the body
                // "A${B" and leaves a literal "}".
                int end = start < 0 ? -1 : text.IndexOf('}', start + 2);
                if (start < 0 || end < 0)
                {
                    // An opening marker without a closing brace counts as literal text, along with
                    // everything after it.
                    literal |= !IsBlank(text.Substring(cursor));
                    break;
                }

                literal |= !IsBlank(text.Substring(cursor, start - cursor));
                references.Add(text.Substring(start + 2, end - start - 2));
                cursor = end + 1;
            }

            return literal;
        }

        /// <summary>
        /// True when the trimmed text starts with "${" and its first closing brace is the last
        /// character, so "${A}x" and "${A}${B}" are not single.
        /// </summary>
        private static bool IsSingleReference(string text)
        {
            string trimmed = text.Trim();
            return trimmed.StartsWith("${", StringComparison.Ordinal) && trimmed.IndexOf('}') == trimmed.Length - 1;
        }

        /// <summary>
        /// The keyword must be followed by a colon or an opening bracket, so "Binding:x" matches
        /// but "BindingName" does not.
        /// </summary>
        private static bool StartsWithKeyword(string body, string keyword)
        {
            return body.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)
                && body.Length > keyword.Length
                && (body[keyword.Length] == ':' || body[keyword.Length] == '[');
        }

        /// <summary>
        /// Lowercases and trims the key and collapses each inner run of whitespace to one space, so
        /// " Account \t Key " becomes "account key".
        /// </summary>
        private static string NormalizeKey(string key)
        {
            var result = new StringBuilder();
            bool pendingSpace = false;
            string value = key.Trim().ToLowerInvariant();
            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];
                if (char.IsWhiteSpace(current))
                {
                    pendingSpace = true;
                    continue;
                }
                if (pendingSpace && result.Length > 0)
                {
                    result.Append(' ');
                }
                pendingSpace = false;
                result.Append(current);
            }
            return result.ToString();
        }

        // ----------------------------------------------------------------- connection strings

        private enum ConnectionSyntax
        {
            /// <summary>
            /// Quotes may be double or single, and a doubled "==" in a key is an escaped equals
            /// sign.
            /// </summary>
            Standard,
            /// <summary>
            /// Values may be wrapped in braces, with a doubled "}" standing for a literal brace.
            /// </summary>
            Odbc,
            /// <summary>
            /// No quoting and no escaped equals; values run to the next semicolon.
            /// </summary>
            Plain
        }

        /// <summary>
        /// Splits text into key and value entries separated by semicolons, skipping over ${...}
        /// markers so that separators inside them are ignored. Returns false on an unclosed quote
        /// or on text after a closing quote. For example "Server=x;Password='a;b'" gives (Server,
        /// x) and (Password, a;b).
        /// </summary>
        private static bool TryParseConnectionString(string text, ConnectionSyntax syntax, out List<KeyValuePair<string, string>> entries)
        {
            entries = new List<KeyValuePair<string, string>>();
            int index = 0;
            int length = text.Length;

            while (index < length)
            {
                int itemStart = index;
                int equals = -1;
                while (index < length)
                {
                    if (SkipExpression(text, ref index))
                    {
                        continue;
                    }
                    char current = text[index];
                    if (current == ';')
                    {
                        break;
                    }
                    if (current == '=')
                    {
                        // In standard syntax "a==b=c" keeps scanning past "==", so the key becomes
                        // "a==b" and the value "c".
                        if (syntax == ConnectionSyntax.Standard && index + 1 < length && text[index + 1] == '=')
                        {
                            index += 2;
                            continue;
                        }
                        equals = index;
                        break;
                    }
                    index++;
                }

                if (equals < 0)
                {
                    // An item without an equals sign is kept as a keyless entry, unless it is
                    // blank, as with ";;".
                    string bare = text.Substring(itemStart, index - itemStart);
                    if (!IsBlank(bare))
                    {
                        entries.Add(new KeyValuePair<string, string>(null, bare));
                    }
                    index++;
                    continue;
                }

                string key = text.Substring(itemStart, equals - itemStart).Trim();
                index = equals + 1;
                while (index < length && char.IsWhiteSpace(text[index]))
                {
                    index++;
                }

                char quote = index < length ? text[index] : '\0';
                // Quote characters open a quoted value only in their own syntax; otherwise the
                // value is read raw up to the next semicolon.
                char close = syntax == ConnectionSyntax.Standard && (quote == '"' || quote == '\'') ? quote
                    : syntax == ConnectionSyntax.Odbc && quote == '{' ? '}' : '\0';
                string value;
                if (close != '\0')
                {
                    var builder = new StringBuilder();
                    bool closed = false;
                    index++;
                    while (index < length)
                    {
                        int expressionStart = index;
                        if (SkipExpression(text, ref index))
                        {
                            // Markers inside quotes are copied whole, so a closing quote inside
                            // ${...} does not end the value.
                            builder.Append(text, expressionStart, index - expressionStart);
                            continue;
                        }

                        if (text[index] == close)
                        {
                            // A doubled closing character is an escaped literal, as in 'it''s'
                            // giving it's.
                            if (index + 1 < length && text[index + 1] == close)
                            {
                                builder.Append(close);
                                index += 2;
                            }
                            else
                            {
                                closed = true;
                                index++;
                                break;
                            }
                        }
                        else
                        {
                            builder.Append(text[index]);
                            index++;
                        }
                    }

                    while (index < length && char.IsWhiteSpace(text[index]))
                    {
                        index++;
                    }
                    // After the closing quote only whitespace may come before the semicolon or the
                    // end, so 'a'b fails the parse.
                    if (!closed || (index < length && text[index] != ';'))
                    {
                        return false;
                    }
                    value = builder.ToString();
                }
                else
                {
                    int valueStart = index;
                    while (index < length)
                    {
                        if (SkipExpression(text, ref index))
                        {
                            continue;
                        }
                        if (text[index] == ';')
                        {
                            break;
                        }
                        index++;
                    }
                    value = text.Substring(valueStart, index - valueStart).Trim();
                }

                entries.Add(new KeyValuePair<string, string>(key, value));
                // Steps past the semicolon, or past the end, which also ends the outer loop.
                index++;
            }
            return true;
        }

        /// <summary>
        /// Moves the index past a complete ${...} marker and returns true; a dollar sign without
        /// "{" or without a later closing brace is left for the caller to read as an ordinary
        /// character.
        /// </summary>
        private static bool SkipExpression(string text, ref int index)
        {
            if (text[index] != '$' || index + 1 >= text.Length || text[index + 1] != '{')
            {
                return false;
            }
            int end = text.IndexOf('}', index + 2);
            if (end < 0)
            {
                return false;
            }
            index = end + 1;
            return true;
        }
    }
}
