/*
 * Gates management requests bound for an attached server. Each handler checks the caller's rights
 * against the request-time permission snapshot, relays the request, and then takes a fresh
 * snapshot of the target and checks again, so rights lost during the relay still deny the reply.
 * Checks are built as delegates over a PermissionSnapshot so the same predicate runs before and
 * after the relay. List replies are parsed as JSON and filtered item by item, and a single
 * workflow is cut down to metadata when its payload may not be viewed. Request bodies must pass a
 * strict JSON read and are re-serialized before forwarding, and any failure yields a plain-text
 * denial instead of the upstream reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        /// <summary>
        /// Parses a raw query into a case-insensitive dictionary and refuses ambiguous input rather
        /// than picking one reading. A repeated key that differs only in case, such as
        /// "Kind=x&amp;kind=y", returns false. A plus sign becomes a space before percent-decoding,
        /// so "a+b=%2B" gives key "a b" and value "+". Null or empty input succeeds with an empty
        /// dictionary.
        /// </summary>
        private static bool TryParseGatewayQuery(string queryString, out Dictionary<string, string> query)
        {
            query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var raw = (queryString ?? string.Empty).TrimStart('?');
            if (raw.Length == 0) return true;
            foreach (var segment in raw.Split('&'))
            {
                int split = segment.IndexOf('=');
                // split is -1 when '=' is missing and 0 when the key is empty, so "a&b=1" and "=1"
                // are both rejected.
                if (split <= 0) return false;
                var key = Uri.UnescapeDataString(segment.Substring(0, split).Replace('+', ' '));
                var value = Uri.UnescapeDataString(segment.Substring(split + 1).Replace('+', ' '));
                if (query.ContainsKey(key)) return false;
                query[key] = value;
            }
            return true;
        }

        /// <summary>
        /// Every denial carries the same fixed plain-text body, so only the status code tells
        /// denials apart.
        /// </summary>
        private static AdminRelayResponse GatewayDenied(int statusCode)
        {
            return new AdminRelayResponse
            {
                StatusCode = statusCode,
                ContentType = "text/plain",
                ContentBytes = Encoding.UTF8.GetBytes(GatewayDeniedMessage)
            };
        }

        /// <summary>
        /// Returns a deferred check rather than a result, so it can run on both the request
        /// snapshot and the fresh one taken after the relay.
        /// </summary>
        private static Func<PermissionSnapshot, bool> ServerAccess(GatewayCall call)
        {
            return snapshot => CanTarget(call.Identity, snapshot, PermissionResourceKind.Server, string.Empty, "Server.Access");
        }

        private static Func<PermissionSnapshot, bool> Workflow(GatewayCall call, string capability)
        {
            return snapshot => CanTarget(call.Identity, snapshot, PermissionResourceKind.Workflow, WorkflowId(call), capability);
        }

        /// <summary>
        /// Normalizes the route's "id" group to the "D" format so permission keys match however the
        /// client wrote the GUID; Guid.Parse throws FormatException for a non-GUID.
        /// </summary>
        private static string WorkflowId(GatewayCall call)
        {
            return Guid.Parse(call.Match.Groups["id"].Value).ToString("D");
        }

        /// <summary>
        /// The resource is resolved once, when the check is built; if the name does not resolve,
        /// the check is false for every snapshot.
        /// </summary>
        private static Func<PermissionSnapshot, bool> Table(GatewayCall call, string kind, string name, string capability)
        {
            var resource = TableResource(kind, name);
            return snapshot => resource.HasValue && CanTarget(call.Identity, snapshot, resource.Value.Kind, resource.Value.Key, capability);
        }

        /// <summary>
        /// Accepts a name only if the canonical key from DataTablePermissionResource equals the
        /// name as given. A name the helper would rewrite is refused, not checked under the
        /// rewritten key. The kind is matched case-sensitively, and an unknown kind or a caught
        /// helper exception gives null.
        /// </summary>
        private static (PermissionResourceKind Kind, string Key)? TableResource(string kind, string name)
        {
            try
            {
                if (string.Equals(kind, "LookupTable", StringComparison.Ordinal))
                {
                    var key = DataTablePermissionResource.ForLookupTable(name);
                    return string.Equals(key, name, StringComparison.Ordinal) ? ((PermissionResourceKind Kind, string Key)?)(PermissionResourceKind.LookupTable, key) : null;
                }
                if (string.Equals(kind, "DataTable", StringComparison.Ordinal))
                {
                    var key = DataTablePermissionResource.ForDataTable(name);
                    // Only backslash-to-slash differences are tolerated here, so "a\b" is accepted
                    // when the helper returns "a/b".
                    return string.Equals(key, (name ?? string.Empty).Replace('\\', '/'), StringComparison.Ordinal) ? ((PermissionResourceKind Kind, string Key)?)(PermissionResourceKind.DataTable, key) : null;
                }
            }
            catch (Exception exception) when (exception is ArgumentException || exception is FormatException || exception is InvalidOperationException)
            {
            }

            return null;
        }

        /// <summary>
        /// A reply is returned only when every check passes both on the request snapshot and on a
        /// fresh snapshot taken after the relay. The license call is made only when neither editor
        /// host is enabled, and only after the first round of checks passes.
        /// </summary>
        private static async Task<AdminRelayResponse> RelayIfAsync(GatewayCall call, params Func<PermissionSnapshot, bool>[] checks)
        {
            if (!checks.All(check => check(call.Snapshot)))
            {
                return GatewayDenied(403);
            }
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled)
            {
                WorkflowHost.Instance.RequireManagementLicense();
            }
            // Non-2xx upstream replies arrive here already replaced by a generic message, and they
            // still go through the recheck below.
            var response = await GatewayRelayAsync(call, call.Path).ConfigureAwait(false);
            var fresh = FreshTargetSnapshot(call);
            return fresh != null && checks.All(check => check(fresh)) ? response : GatewayDenied(403);
        }

        /// <summary>
        /// Follows the same order as RelayIfAsync: checks on the request snapshot, license call,
        /// relay, then checks on a fresh snapshot.
        /// </summary>
        private static async Task<AdminRelayResponse> GatewayRecheckedReadAsync(GatewayCall call, params Func<PermissionSnapshot, bool>[] checks)
        {
            if (!checks.All(check => check(call.Snapshot)))
            {
                return GatewayDenied(403);
            }
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled)
            {
                WorkflowHost.Instance.RequireManagementLicense();
            }
            var response = await GatewayRelayAsync(call, call.Path).ConfigureAwait(false);
            var fresh = FreshTargetSnapshot(call);
            return fresh != null && checks.All(check => check(fresh)) ? response : GatewayDenied(403);
        }

        /// <summary>
        /// An InvalidOperationException from the attachment check or from the snapshot lookup
        /// yields null. So do a null snapshot and a missing Server.Access, and every caller treats
        /// null as denial. The attachment check runs under SyncRoot.
        /// </summary>
        private static PermissionSnapshot FreshTargetSnapshot(GatewayCall call)
        {
            try
            {
                lock (SyncRoot) RequireCurrentAttachment(call.Target);
                var snapshot = GetTargetPermissionSnapshot(call.Target);
                return snapshot != null && CanTarget(call.Identity, snapshot, PermissionResourceKind.Server, string.Empty, "Server.Access") ? snapshot : null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Only 2xx upstream bodies reach the client. A 4xx or 5xx keeps its status with a generic
        /// message, and any other status becomes 502; for example, an upstream 404 stays 404, while
        /// a 302 becomes 502.
        /// </summary>
        private static async Task<AdminRelayResponse> GatewayRelayAsync(GatewayCall call, string canonicalPath, string queryString = null, byte[] body = null, string contentType = null)
        {
            var response = await GatewayRelayCoreAsync(call, canonicalPath, queryString, body, contentType).ConfigureAwait(false);
            if (response.StatusCode >= 200 && response.StatusCode < 300) return response;
            return new AdminRelayResponse
            {
                StatusCode = response.StatusCode >= 400 && response.StatusCode < 600 ? response.StatusCode : 502,
                ContentType = "text/plain",
                ContentBytes = Encoding.UTF8.GetBytes("The attached server could not complete the request.")
            };
        }

        /// <summary>
        /// A null queryString rebuilds the query from the parsed call.Query, re-escaping each pair,
        /// so the forwarded query matches what the gateway parsed and checked. Passing string.Empty
        /// sends no query. A null body, content type or method falls back to an empty body or the
        /// caller's values.
        /// </summary>
        private static Task<AdminRelayResponse> GatewayRelayCoreAsync(GatewayCall call, string canonicalPath, string queryString = null, byte[] body = null, string contentType = null, string method = null)
        {
            var query = queryString ?? (call.Query.Count == 0 ? string.Empty :
                "?" + string.Join("&", call.Query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value ?? string.Empty))));
            var request = new AdminRelayRequest
            {
                Method = method ?? call.Method,
                Path = canonicalPath,
                QueryString = query,
                BodyBytes = body ?? Array.Empty<byte>(),
                ContentType = contentType ?? call.ContentType,
                Accept = call.Accept
            };
            // Only relays accepted by IsCancellableRelay receive the caller's cancellation token.
            if (IsCancellableRelay(request.Method, canonicalPath))
                request.Cancellation = call.Cancellation;
            return RelayToAttachedServerAsync(call.Target, request, null);
        }

        /// <summary>
        /// Returns null for a missing, non-2xx or unparsable reply; callers check the status
        /// themselves to tell an upstream failure from a 2xx reply with bad JSON.
        /// </summary>
        private static JToken ReadJson(AdminRelayResponse response)
        {
            if (response == null || response.StatusCode < 200 || response.StatusCode >= 300) return null;
            try { return JToken.Parse(Encoding.UTF8.GetString(response.ContentBytes ?? Array.Empty<byte>())); }
            catch (JsonException) { return null; }
        }

        private static AdminRelayResponse JsonResponse(JToken token)
        {
            return new AdminRelayResponse
            {
                StatusCode = 200,
                ContentType = "application/json; charset=utf-8",
                ContentBytes = Encoding.UTF8.GetBytes(token.ToString(Formatting.None))
            };
        }

        private static string ReadString(JToken token, string name)
        {
            // A non-object token or a missing property gives an empty string, so a missing id
            // fails Guid.TryParse instead of throwing.
            return (token as JObject)?.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Without Workflow.Status.View, or with an unparsable id, the item is hidden by returning
        /// null. With Workflow.Payload.View it is returned unchanged. Otherwise it is converted to
        /// Workflow, reduced by ProjectWorkflowMetadata, and serialized with GatewayJson.
        /// </summary>
        private static JToken ProjectWorkflowToken(GatewayCall call, PermissionSnapshot snapshot, JToken item)
        {
            var id = ReadString(item, "id");
            if (!Guid.TryParse(id, out var parsed) ||
                !CanTarget(call.Identity, snapshot, PermissionResourceKind.Workflow, parsed.ToString("D"), "Workflow.Status.View"))
            {
                return null;
            }
            if (CanTarget(call.Identity, snapshot, PermissionResourceKind.Workflow, parsed.ToString("D"), "Workflow.Payload.View"))
            {
                return item;
            }
            var workflow = item.ToObject<Workflow>();
            var projected = WorkflowController.ProjectWorkflowMetadata(workflow);
            return JToken.FromObject(projected, GatewayJson);
        }

        /// <summary>
        /// The route id is checked before the relay; afterwards, ProjectSingleWorkflow checks the
        /// id found in the reply body against a fresh snapshot.
        /// </summary>
        private static async Task<AdminRelayResponse> GatewayWorkflowAsync(GatewayCall call, string capability)
        {
            if (!Workflow(call, capability)(call.Snapshot)) return GatewayDenied(403);
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) WorkflowHost.Instance.RequireManagementLicense();
            var response = await GatewayRelayAsync(call, call.Path).ConfigureAwait(false);
            return ProjectSingleWorkflow(call, response);
        }

        /// <summary>
        /// A 2xx reply that is not JSON becomes 502, while a failed reply passes through with its
        /// generic text. Otherwise the body is projected under a fresh snapshot, and the reply is
        /// 403 when there is no snapshot or the workflow is hidden.
        /// </summary>
        private static AdminRelayResponse ProjectSingleWorkflow(GatewayCall call, AdminRelayResponse response)
        {
            var token = ReadJson(response);
            if (token == null) return response.StatusCode >= 200 && response.StatusCode < 300 ? GatewayDenied(502) : response;
            var snapshot = FreshTargetSnapshot(call);
            var projected = snapshot == null ? null : ProjectWorkflowToken(call, snapshot, token);
            return projected != null ? JsonResponse(projected) : GatewayDenied(403);
        }

        /// <summary>
        /// Needs Workflow.Operate on the route id to relay. It returns the reply through the same
        /// projection as a read, so seeing the result also needs Workflow.Status.View.
        /// </summary>
        private static async Task<AdminRelayResponse> GatewayStartStopAsync(GatewayCall call)
        {
            if (!Workflow(call, "Workflow.Operate")(call.Snapshot)) return GatewayDenied(403);
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) WorkflowHost.Instance.RequireManagementLicense();
            var response = await GatewayRelayAsync(call, call.Path).ConfigureAwait(false);
            return ProjectSingleWorkflow(call, response);
        }

        /// <summary>
        /// There is no check before this relay. The list is filtered against a fresh snapshot,
        /// keeping whole items whose id parses and grants Workflow.Definition.View; for example,
        /// three items with one viewable return an array of one.
        /// </summary>
        private static async Task<AdminRelayResponse> GatewayOverviewWorkflowsAsync(GatewayCall call)
        {
            var response = await GatewayRelayAsync(call, call.Path).ConfigureAwait(false);
            if (!(ReadJson(response) is JArray array)) return response.StatusCode >= 200 && response.StatusCode < 300 ? GatewayDenied(502) : response;
            var snapshot = FreshTargetSnapshot(call);
            if (snapshot == null) return GatewayDenied(403);
            var projected = new JArray(array.Where(item => Guid.TryParse(ReadString(item, "id"), out var parsedId) &&
                CanTarget(call.Identity, snapshot, PermissionResourceKind.Workflow, parsedId.ToString("D"), "Workflow.Definition.View")));
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) WorkflowHost.Instance.RequireManagementLicense();
            return JsonResponse(projected);
        }

        private static async Task<AdminRelayResponse> GatewayTableNamesAsync(GatewayCall call)
        {
            // The kind is validated by resolving the fixed name "x" through TableResource, so only
            // a kind that resolves there is relayed.
            var kind = call.Query.GetValueOrDefault("kind") ?? string.Empty;
            if (!TableResource(kind, "x").HasValue) return GatewayDenied(403);
            var response = await GatewayRelayAsync(call, call.Path).ConfigureAwait(false);
            if (!(ReadJson(response) is JObject json)) return response.StatusCode >= 200 && response.StatusCode < 300 ? GatewayDenied(502) : response;
            var snapshot = FreshTargetSnapshot(call);
            if (snapshot == null) return GatewayDenied(403);
            // A missing or non-array "names" property is treated as an empty list.
            var names = json.GetValue("names", StringComparison.OrdinalIgnoreCase) as JArray ?? new JArray();
            // Each name builds its own check through Table, so names that do not resolve exactly
            // are dropped along with those lacking DataTables.View.
            var visible = new JArray(names.Where(name => Table(call, kind, name.ToString(), "DataTables.View")(snapshot)));
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) WorkflowHost.Instance.RequireManagementLicense();
            // total is recounted from the filtered list and truncated is fixed at false, so both
            // describe only the visible names.
            return JsonResponse(new JObject { ["names"] = visible, ["total"] = visible.Count, ["truncated"] = false });
        }

        /// <summary>
        /// Relays first, then keeps only items whose "name" resolves as a lookup table with
        /// DataTables.View on a fresh snapshot.
        /// </summary>
        private static async Task<AdminRelayResponse> GatewayLookupListAsync(GatewayCall call)
        {
            var response = await GatewayRelayAsync(call, call.Path).ConfigureAwait(false);
            if (!(ReadJson(response) is JArray array)) return response.StatusCode >= 200 && response.StatusCode < 300 ? GatewayDenied(502) : response;
            var snapshot = FreshTargetSnapshot(call);
            if (snapshot == null) return GatewayDenied(403);
            var projected = new JArray(array.Where(item => Table(call, "LookupTable", ReadString(item, "name"), "DataTables.View")(snapshot)));
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) WorkflowHost.Instance.RequireManagementLicense();
            return JsonResponse(projected);
        }

        /// <summary>
        /// The body is read strictly as T, and resources extracts a kind and names from it. Between
        /// 1 and 500 names are allowed, and each needs the capability on the request snapshot; a
        /// bad body gives 400, while zero or 501 names give 403. The re-serialized object is
        /// forwarded instead of the client's bytes, and the same per-name checks run again after
        /// the relay.
        /// </summary>
        private static Task<AdminRelayResponse> GatewayTableBodyAsync<T>(GatewayCall call, string capability, Func<T, (string Kind, List<string> Names)> resources) where T : class
        {
            if (!TryReadStrictJson<T>(call.Body, out var value)) return Task.FromResult(GatewayDenied(400));
            var target = resources(value);
            var names = target.Names ?? new List<string>();
            if (names.Count == 0 || names.Count > 500 ||
                names.Any(name => !Table(call, target.Kind, name, capability)(call.Snapshot)))
            {
                return Task.FromResult(GatewayDenied(403));
            }
            if (!DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled) WorkflowHost.Instance.RequireManagementLicense();
            var sanitized = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            var checks = names.Select(name => Table(call, target.Kind, name, capability)).ToArray();
            return RecheckAfterAsync(call, GatewayRelayAsync(call, call.Path, null, sanitized, "application/json"), checks);
        }

        /// <summary>
        /// Strict reading takes two passes. A token walk keeps one set of property names per open
        /// object and fails on a case-insensitive repeat such as {"a":1,"A":2}. Deserialization
        /// then fails on any member T lacks, and a null result returns false.
        /// </summary>
        internal static bool TryReadStrictJson<T>(byte[] body, out T value) where T : class
        {
            value = null;
            try
            {
                // throwOnInvalidBytes makes malformed UTF-8 fail with DecoderFallbackException
                // instead of being replaced.
                var text = new UTF8Encoding(false, true).GetString(body ?? Array.Empty<byte>());
                using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                {
                    var stack = new Stack<HashSet<string>>();
                    while (reader.Read())
                    {
                        switch (reader.TokenType)
                        {
                            case JsonToken.StartObject:
                                stack.Push(new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                                break;
                            case JsonToken.EndObject:
                                stack.Pop();
                                break;
                            case JsonToken.PropertyName:
                                // A property name with no open object, or one already seen in the
                                // current object, rejects the whole body.
                                if (stack.Count == 0 || !stack.Peek().Add((string)reader.Value)) return false;
                                break;
                        }
                    }
                }
                // DateParseHandling.None keeps date-like strings as plain strings, as in the token
                // walk above.
                value = JsonConvert.DeserializeObject<T>(text, new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Error,
                    DateParseHandling = DateParseHandling.None
                });
                return value != null;
            }
            catch (Exception exception) when (exception is JsonException || exception is ArgumentException || exception is DecoderFallbackException || exception is InvalidOperationException)
            {
                value = null;
                return false;
            }
        }

        internal static (PermissionResourceKind Kind, string Key)? GatewayTableResource(string kind, string name)
        {
            // Exposes TableResource unchanged to code elsewhere in the assembly.
            return TableResource(kind, name);
        }

        /// <summary>
        /// Administrators skip these checks. Anyone else needs Server.Access plus every listed
        /// capability on the workflow in the target's current snapshot. An empty capability list
        /// requires only Server.Access, and a failure throws UnauthorizedAccessException.
        /// </summary>
        internal static void RequireTargetWorkflowCapabilities(AdminRequestIdentity identity, AttachmentSnapshot target, Guid workflowId, IEnumerable<string> capabilities)
        {
            if (identity?.IsAdministrator == true) return;
            var snapshot = GetTargetPermissionSnapshot(target);
            if (!CanTarget(identity, snapshot, PermissionResourceKind.Server, string.Empty, "Server.Access") ||
                capabilities.Any(capability => !CanTarget(identity, snapshot, PermissionResourceKind.Workflow, workflowId.ToString("D"), capability)))
            {
                throw new UnauthorizedAccessException(GatewayDeniedMessage);
            }
        }

        internal static void RequireDelegatedProbeAccess(AdminRequestIdentity identity, AttachmentSnapshot target)
        {
            // Administrators skip the check; anyone else needs Server.Access on the target's
            // current snapshot.
            if (identity?.IsAdministrator == true) return;
            if (!CanTarget(identity, GetTargetPermissionSnapshot(target), PermissionResourceKind.Server, string.Empty, "Server.Access"))
            {
                throw new UnauthorizedAccessException(GatewayDeniedMessage);
            }
        }

        /// <summary>
        /// Awaits a relay that is already running, so a denial here withholds the reply but does
        /// not undo the upstream action.
        /// </summary>
        private static async Task<AdminRelayResponse> RecheckAfterAsync(
            GatewayCall call,
            Task<AdminRelayResponse> pending,
            Func<PermissionSnapshot, bool>[] checks)
        {
            var response = await pending.ConfigureAwait(false);
            var fresh = FreshTargetSnapshot(call);
            return fresh != null && checks.All(check => check(fresh)) ? response : GatewayDenied(403);
        }

        /// <summary>
        /// Before calling next, sends a GET to ServerOverview/Status with no query and an empty
        /// body. It proceeds only if the "features" array holds exactly "ExactTableResolution". A
        /// failed call, bad JSON or a missing feature all give 403 without calling next.
        /// </summary>
        private static async Task<AdminRelayResponse> WithExactTablesAsync(GatewayCall call, Func<GatewayCall, Task<AdminRelayResponse>> next)
        {
            var status = await GatewayRelayCoreAsync(call, "ServerOverview/Status", string.Empty, Array.Empty<byte>(), null, "GET").ConfigureAwait(false);
            var json = ReadJson(status) as JObject;
            var exact = json != null &&
                        json.GetValue("features", StringComparison.OrdinalIgnoreCase) is JArray features &&
                        features.Any(item => string.Equals(item.ToString(), "ExactTableResolution", StringComparison.Ordinal));
            return exact ? await next(call).ConfigureAwait(false) : GatewayDenied(403);
        }
    }
}
