/*
 * Attached servers: other hosts this server manages through Server Overview. Each attachment is kept in
 * AttachedServers.json in the security directory with the peer's URL, its credential (sealed with the
 * security secret key) and a trust generation that grows each time the attachment's trust is replaced;
 * a snapshot taken earlier is stale as soon as the stored generation differs. The relay forwards one
 * management request to the peer over HTTP(S) with the attachment credential, and the gateway
 * dispatches a non-administrator's request to the guard in AdminSecurityService.cs. A permission test
 * fixture's attachments, target snapshots and relay handler replace the file, the peer and the HTTP call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Newtonsoft.Json;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        internal const string GatewayDeniedMessage = "The attached server refused this request.";
        /// <summary>The header that carries the attachment credential to the peer.</summary>
        internal const string AttachmentCredentialHeader = "X-IntegrationHost-Attachment";
        static readonly JsonSerializer GatewayJson = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        static readonly HttpClient AttachmentHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(100) };
        static string AttachmentsPath => Path.Combine(SecurityDirectoryPath, "AttachedServers.json");

        /// <summary>One stored attachment; Credential is sealed with the security secret key.</summary>
        internal sealed class StoredAttachment
        {
            public string Id { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string BaseUrl { get; set; } = string.Empty;
            public string Credential { get; set; } = string.Empty;
            public long TrustGeneration { get; set; }
        }

        /// <summary>A non-administrator's request bound for one attached server, as the guard checks it.</summary>
        sealed class GatewayCall
        {
            public AdminRequestIdentity Identity;
            public PermissionSnapshot Snapshot;
            public AttachmentSnapshot Target;
            public Match Match;
            public string Method, Path, ContentType, Accept;
            public Dictionary<string, string> Query;
            public byte[] Body;
            public CancellationToken Cancellation;
        }

        /// <summary>The stored attachments, or the fixture's (which have no peer URL or credential).</summary>
        internal static List<StoredAttachment> LoadAttachments()
        {
            if (PermissionFixture.Value?.Attachments != null)
                return PermissionFixture.Value.Attachments.Select(item => new StoredAttachment { Id = item.Id, Name = item.Id, TrustGeneration = item.TrustGeneration }).ToList();
            if (!File.Exists(AttachmentsPath)) return new List<StoredAttachment>();
            return JsonConvert.DeserializeObject<List<StoredAttachment>>(AtomicSecurityFile.ReadRequiredText(AttachmentsPath)) ?? new List<StoredAttachment>();
        }

        /// <summary>
        /// Stores the peer's answer to an attachment exchange. Re-attaching a known URL replaces its
        /// credential and raises its trust generation, so snapshots taken before are stale.
        /// </summary>
        internal static StoredAttachment SaveAttachment(AttachmentExchangeResponse exchange)
        {
            lock (SyncRoot)
            {
                var attachments = LoadAttachments();
                var url = exchange.RemoteServerUrl.TrimEnd('/');
                var stored = attachments.FirstOrDefault(item => string.Equals(item.BaseUrl, url, StringComparison.OrdinalIgnoreCase));
                if (stored == null) attachments.Add(stored = new StoredAttachment { Id = Guid.NewGuid().ToString("N"), BaseUrl = url });
                stored.Name = exchange.RemoteServerName;
                stored.Credential = AdminSecretProtector.Protect(exchange.AttachmentCredential, OidcSecretKeyPath);
                stored.TrustGeneration++;
                AtomicSecurityFile.WriteAllText(AttachmentsPath, JsonConvert.SerializeObject(attachments, Formatting.Indented));
                return stored;
            }
        }

        /// <summary>The attachment's id and current trust generation; an unknown id throws InvalidOperationException.</summary>
        internal static AttachmentSnapshot GetAttachmentSnapshot(string id)
        {
            lock (SyncRoot)
            {
                var stored = LoadAttachments().FirstOrDefault(item => item.Id == id) ?? throw new InvalidOperationException("The attached server is not attached.");
                return new AttachmentSnapshot { Id = stored.Id, TrustGeneration = stored.TrustGeneration };
            }
        }

        /// <summary>Callers hold SyncRoot. A removed attachment or a changed trust generation throws InvalidOperationException.</summary>
        static StoredAttachment RequireCurrentAttachment(AttachmentSnapshot target)
        {
            var stored = LoadAttachments().FirstOrDefault(item => item.Id == target?.Id);
            if (stored == null || stored.TrustGeneration != target.TrustGeneration)
                throw new InvalidOperationException("The attached server changed. Load it again.");
            return stored;
        }

        /// <summary>A null target is the local server and is always current.</summary>
        internal static void RequireAttachmentStillCurrent(AttachmentSnapshot target)
        {
            if (target == null) return;
            lock (SyncRoot) RequireCurrentAttachment(target);
        }

        /// <summary>
        /// The target's permission snapshot as the peer reports it (Admin/Permissions through the relay);
        /// with a fixture, the fixture's snapshot for the target. Throws InvalidOperationException when
        /// the peer does not answer one.
        /// </summary>
        static PermissionSnapshot GetTargetPermissionSnapshot(AttachmentSnapshot target)
        {
            if (PermissionFixture.Value?.TargetSnapshots != null)
                return PermissionFixture.Value.TargetSnapshots.TryGetValue(target.Id, out var snapshot) ? snapshot : throw new InvalidOperationException("The attached server has no permission policy.");
            var response = RelayToAttachedServerAsync(target, new AdminRelayRequest { Method = "GET", Path = "Admin/Permissions", Accept = "application/json" }, null).GetAwaiter().GetResult();
            if (response.StatusCode != 200) throw new InvalidOperationException("The attached server did not report its permission policy.");
            return JsonConvert.DeserializeObject<PermissionManagementResponse>(Encoding.UTF8.GetString(response.ContentBytes))?.Snapshot
                ?? throw new InvalidOperationException("The attached server did not report its permission policy.");
        }

        /// <summary>A capability on the target's snapshot; the server resource is named by the snapshot's server id.</summary>
        static bool CanTarget(AdminRequestIdentity identity, PermissionSnapshot snapshot, PermissionResourceKind kind, string key, string capability)
        {
            return snapshot != null && CanCapabilityForIdentity(identity, kind, kind == PermissionResourceKind.Server ? snapshot.ServerId : key, capability, snapshot);
        }

        /// <summary>Server.Access on the attached server's own policy; a peer that gives none is not delegated.</summary>
        internal static bool CanAccessAttachedServer(AdminRequestIdentity identity, AttachmentSnapshot target)
        {
            try
            {
                return CanTarget(identity, GetTargetPermissionSnapshot(target), PermissionResourceKind.Server, string.Empty, "Server.Access");
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Reads can be given up when the caller goes away; a change, once sent, is waited for.</summary>
        static bool IsCancellableRelay(string method, string path) => !AdminRelayRules.IsMutation(method);

        /// <summary>
        /// Sends one request to the attached server with its credential (and, when given, the signed-in
        /// principal's token) and answers the peer's status, content type and body. The attachment must
        /// still be current; an unreachable peer answers 502.
        /// </summary>
        internal static async Task<AdminRelayResponse> RelayToAttachedServerAsync(AttachmentSnapshot target, AdminRelayRequest request, string principalToken)
        {
            if (!AdminRelayRules.IsAllowedRequest(request.Method, request.Path)) throw new UnauthorizedAccessException(GatewayDeniedMessage);
            StoredAttachment stored;
            lock (SyncRoot) stored = RequireCurrentAttachment(target);
            if (PermissionFixture.Value?.RelayHandler != null) return PermissionFixture.Value.RelayHandler(target, request);
            using var message = new HttpRequestMessage(new HttpMethod(request.Method), stored.BaseUrl.TrimEnd('/') + "/" + request.Path + (request.QueryString ?? string.Empty));
            message.Headers.TryAddWithoutValidation(AttachmentCredentialHeader, AdminSecretProtector.Unprotect(stored.Credential, OidcSecretKeyPath));
            if (!string.IsNullOrEmpty(principalToken)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", principalToken);
            if (!string.IsNullOrEmpty(request.Accept)) message.Headers.TryAddWithoutValidation("Accept", request.Accept);
            if (request.BodyBytes?.Length > 0 || AdminRelayRules.IsMutation(request.Method))
            {
                message.Content = new ByteArrayContent(request.BodyBytes ?? Array.Empty<byte>());
                if (!string.IsNullOrEmpty(request.ContentType)) message.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            }
            try
            {
                using var response = await AttachmentHttp.SendAsync(message, request.Cancellation).ConfigureAwait(false);
                return new AdminRelayResponse
                {
                    StatusCode = (int)response.StatusCode,
                    ContentType = response.Content.Headers.ContentType?.ToString(),
                    ContentBytes = await response.Content.ReadAsByteArrayAsync(request.Cancellation).ConfigureAwait(false)
                };
            }
            catch (HttpRequestException)
            {
                return new AdminRelayResponse { StatusCode = 502, ContentType = "text/plain", ContentBytes = Encoding.UTF8.GetBytes("The attached server could not be reached.") };
            }
        }

        /// <summary>The routes a non-administrator may reach on an attached server, each with its guard.</summary>
        static readonly (string Method, Regex Route, Func<GatewayCall, Task<AdminRelayResponse>> Handler)[] GatewayRoutes =
        {
            ("GET", new Regex("^ServerOverview/Status$"), call => RelayIfAsync(call, ServerAccess(call))),
            ("GET", new Regex("^(Workflow|ServerOverview/Workflows)$"), GatewayOverviewWorkflowsAsync),
            ("GET", new Regex("^Workflow/(?<id>[0-9A-Fa-f-]{36})$"), call => GatewayWorkflowAsync(call, "Workflow.Status.View")),
            ("POST", new Regex("^Workflow/(?<id>[0-9A-Fa-f-]{36})/(Start|Stop)$"), GatewayStartStopAsync),
            ("GET", new Regex("^GlobalVariableSetting/Metadata$"), call => GatewayRecheckedReadAsync(call, ServerAccess(call))),
            ("GET", new Regex("^ServerOverview/TableNames$"), call => WithExactTablesAsync(call, GatewayTableNamesAsync)),
            ("GET", new Regex("^ServerOverview/LookupTables$"), GatewayLookupListAsync),
            ("GET", new Regex("^ServerOverview/TableContent$"), call => WithExactTablesAsync(call, next => RelayIfAsync(next, ServerAccess(next),
                Table(next, next.Query.GetValueOrDefault("kind") ?? string.Empty, next.Query.GetValueOrDefault("name") ?? string.Empty, "DataTables.View")))),
            ("POST", new Regex("^ServerOverview/TableFingerprints$"), call => WithExactTablesAsync(call, next =>
                GatewayTableBodyAsync<ServerOverviewTableFingerprintRequest>(next, "DataTables.View", request => (request.Kind, request.Names))))
        };

        /// <summary>
        /// Runs a non-administrator's request against an attached server: the attachment must still have
        /// the generation the caller saw (else 409), a change needs the CSRF header, the caller needs
        /// Server.Access on the target, and only the routes above are served (else 403).
        /// </summary>
        internal static async Task<AdminRelayResponse> ExecuteGatewayAsync(AdminRequestIdentity identity, string targetId, string method, string path, string queryString, byte[] body, string contentType, string accept, string csrf, string trustGeneration, CancellationToken cancellation)
        {
            AttachmentSnapshot target;
            try
            {
                target = GetAttachmentSnapshot(targetId);
            }
            catch (InvalidOperationException)
            {
                return GatewayDenied(404);
            }
            if (target.TrustGeneration.ToString(System.Globalization.CultureInfo.InvariantCulture) != trustGeneration) return GatewayDenied(409);
            if (identity?.IsAuthenticated != true || !AdminRelayRules.IsAllowedRequest(method, path) || (AdminRelayRules.IsMutation(method) && string.IsNullOrEmpty(csrf)))
                return GatewayDenied(403);
            if (!TryParseGatewayQuery(queryString, out var query)) return GatewayDenied(400);
            var route = GatewayRoutes.Select(item => (item.Handler, Match: string.Equals(item.Method, method, StringComparison.OrdinalIgnoreCase) ? item.Route.Match(path) : Match.Empty))
                .FirstOrDefault(item => item.Match.Success);
            if (route.Handler == null) return GatewayDenied(403);
            PermissionSnapshot snapshot;
            try
            {
                snapshot = GetTargetPermissionSnapshot(target);
            }
            catch (InvalidOperationException)
            {
                return GatewayDenied(403);
            }
            var call = new GatewayCall
            {
                Identity = identity, Snapshot = snapshot, Target = target, Match = route.Match, Method = method.ToUpperInvariant(), Path = path,
                Query = query, Body = body ?? Array.Empty<byte>(), ContentType = contentType, Accept = accept, Cancellation = cancellation
            };
            if (!ServerAccess(call)(snapshot)) return GatewayDenied(403);
            try
            {
                return await route.Handler(call).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is FormatException || exception is UnauthorizedAccessException || exception is JsonException)
            {
                return GatewayDenied(403);
            }
        }
    }
}
