/*
 * Decides which role an incoming request plays, so management gates can treat status, login,
 * renewal and receiver traffic apart from ordinary management. Classify(HttpContext) reads the
 * endpoint that routing already selected and hands its controller action to the descriptor
 * overload. That overload tests a fixed list of controller type, method name, exact attribute
 * template and verb combinations. ClassifyRelay answers the same question for a relayed request
 * from its raw method and path, and rejects any target not in plain canonical form. Every case
 * that matches nothing ends as Management.
 */
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Routing;

namespace IntegrationHost.Server
{
    /// <summary>The role of a request, determined from the endpoint ASP.NET Core has already
    /// selected.
    /// Reading the raw path mistakes dot-segments, an encoded 2E or percent-encoded separators for a
    /// different URL, so every central gate consults this decision instead of a prefix, and
    /// <see cref="KerberosHttpSpnCoordinator"/> asks it about the relay. An endpoint that carries no
    /// action descriptor is an HTTP.sys listener's workflow receiver; <see cref="Unmatched"/> is
    /// routing's own 404, which is served before any gate runs.</summary>
    internal enum HostManagementRouteKind
    {
        /// <summary>Routing matched no endpoint.</summary>
        Unmatched,

        /// <summary>Ordinary management over HTTPS.</summary>
        Management,

        /// <summary>Liveness and external onboarding.</summary>
        Status,

        /// <summary>Proves possession of a management certificate.</summary>
        Authentication,

        /// <summary>Application monitoring renewal.</summary>
        Renewal,

        /// <summary>Traffic for a workflow listener, which is not management.</summary>
        DataPlane
    }

    /// <summary>Classifies a matched endpoint into the role a request plays.
    ///
    /// Matching is the framework's own: <see cref="Classify"/> reads the selected endpoint's
    /// <see cref="ControllerActionDescriptor"/> instead of comparing prefixes, so the decision cannot disagree with the route that is actually
    /// dispatched. The controllers are matched by type and exact template rather than by
    /// name, so renaming or relocating a controller cannot silently change which requests are
    /// data, nor move a management action onto the carve-out.</summary>
    internal static class HostManagementRoutePolicy
    {
        internal static HostManagementRouteKind Classify(HttpContext context)
        {
            if (context is null) throw new ArgumentNullException(nameof(context));
            var endpoint = context.GetEndpoint();
            // No endpoint means routing found no match, which is reported as Unmatched rather than
            // folded into Management.
            if (endpoint is null) return HostManagementRouteKind.Unmatched;
            var action = endpoint.Metadata.GetMetadata<ControllerActionDescriptor>();
            if (action is null)
            {
                // Routing's 404 is not an endpoint, so this is what remains: HTTP.sys listener
                // endpoints (workflow receivers) and the host's own status endpoints, which no
                // controller serves. The bindings decide which of them are data.
                return HostManagementRouteKind.Management;
            }
            // Route values are passed so the path form of the renewal route can require its
            // licenseNumber to be a non-empty GUID.
            return Classify(action, context.Request.Method, context.Request.RouteValues);
        }

        /// <summary>Classifies a matched action by its type, method name and route template, in a
        /// fixed order. Separated from
        /// <see cref="Classify(HttpContext)"/> so the carve-out can be evaluated without a
        /// request: the endpoint must be one of the named actions, on its exact template, reached by
        /// the exact verb; anything else is management.</summary>
        internal static HostManagementRouteKind Classify(
            ControllerActionDescriptor action, string method, RouteValueDictionary? routeValues)
        {
            // A missing action or verb defaults to Management, never to one of the carve-outs
            // below.
            if (action is null || string.IsNullOrEmpty(method))
            {
                return HostManagementRouteKind.Management;
            }
            // Checks run in a fixed order and the first match wins. Each carve-out needs the exact
            // controller type, method name, template and verb, so GET on AdminAccess/Onboarding is
            // Status while a POST reaching the same action falls through to Management.
            if ((Matches<AdminAccessController>(action, "GetOnboarding", "AdminAccess/Onboarding") ||
                    Matches<AdminAccessController>(action, "GetState", "AdminAccess/State")) &&
                Is(method, "GET"))
            {
                return HostManagementRouteKind.Status;
            }
            // Login, password login and logout count as Authentication only over POST; a GET
            // reaching those actions stays Management.
            if ((Matches<AdminAccessController>(action, "Login", "AdminAccess/Login") ||
                    Matches<AdminAccessController>(action, "LoginWithPassword", "AdminAccess/Login/Password") ||
                    Matches<AdminAccessController>(action, "Logout", "AdminAccess/Logout")) &&
                Is(method, "POST"))
            {
                return HostManagementRouteKind.Authentication;
            }
            // The OIDC login and callback actions count as Authentication only over GET, the
            // reverse of the login actions above.
            if ((Matches<AdminAccessController>(action, "OidcLogin", "AdminAccess/Oidc/Login") ||
                    Matches<AdminAccessController>(action, "OidcCallback", "AdminAccess/Oidc/Callback")) &&
                Is(method, "GET"))
            {
                return HostManagementRouteKind.Authentication;
            }
            if (Matches<WorkflowHostController>(action, "Ping", "WorkflowHost/Ping") &&
                Is(method, "GET"))
            {
                return HostManagementRouteKind.Status;
            }
            if (Matches<WorkflowHostController>(action, "LicenseNumberFromBody", "WorkflowHost/LicenseNumber") &&
                Is(method, "POST"))
            {
                return HostManagementRouteKind.Renewal;
            }
            // The path form also needs a licenseNumber route value that parses as a GUID other
            // than Guid.Empty; an empty GUID or a value such as abc leaves the request as
            // Management.
            if (Matches<WorkflowHostController>(action, "LicenseNumber", "WorkflowHost/LicenseNumber/{licenseNumber}") &&
                Is(method, "POST") && HasNonemptyGuid(routeValues, "licenseNumber"))
            {
                return HostManagementRouteKind.Renewal;
            }
            // The Process action serves every receiver path, so it is matched by method and verb: on
            // its exact template, or when its route was not declared by attribute at all. An action
            // that declared any other route stays management.
            if (MatchesMethod<WorkflowHostController>(action, "Process") &&
                (ExactTemplate(action, "WorkflowHost/Process") || action.AttributeRouteInfo is null) &&
                IsReceiveVerb(method))
            {
                return HostManagementRouteKind.DataPlane;
            }
            // ProcessMessage is data only over POST, and only on the template that carries the
            // workflow id.
            if (Matches<WorkflowHostController>(action, "ProcessMessage", "WorkflowHost/ProcessMessage/{workflowId}") &&
                Is(method, "POST"))
            {
                return HostManagementRouteKind.DataPlane;
            }
            // The web-connections receiver accepts every receive verb, and only on its full
            // receiver template.
            if (Matches<DravaZoWebConnectionsController>(action, "ReceiveHttp", "WorkflowHost/DravaZoWebConnections/receivers/{receiverId}/http") &&
                IsReceiveVerb(method))
            {
                return HostManagementRouteKind.DataPlane;
            }
            return HostManagementRouteKind.Management;
        }

        /// <summary>Classifies a relay as the host sees it: the method and the RAW target it carries.
        ///
        /// Unlike <see cref="Classify(HttpContext)"/> this reads the URL rather than an
        /// endpoint: a relay does not become an endpoint on the host at all, and matching its
        /// target against one's template would re-decide a routing its origin already made.
        /// The answer is a promise over a DIFFERENT address, though, and granting it is as safe
        /// as the route actually rests with the installation the peer is attached to, so the
        /// grader makes that link good before asking. A link this check will not certify TO THE HOST gets no
        /// answer, and the grader's route narrowing keeps the pair that way.</summary>
        internal static HostManagementRouteKind ClassifyRelay(
            string method, string originalPath, string attachedServerId, bool isValidatedBridge)
        {
            // The raw target must be non-empty, already trimmed, without a leading or trailing
            // slash, and free of percent escapes, backslashes, query and fragment. For example,
            // /WorkflowHost/Ping, WorkflowHost/Ping?x=1 and WorkflowHost%2FPing are all
            // Management.
            if (string.IsNullOrEmpty(method) || string.IsNullOrEmpty(originalPath) ||
                !string.Equals(method, method.Trim(), StringComparison.Ordinal) ||
                !string.Equals(originalPath, originalPath.Trim(), StringComparison.Ordinal) ||
                originalPath[0] == '/' || originalPath[^1] == '/' ||
                originalPath.IndexOfAny(new[] { '%', '\\', '?', '#' }) >= 0)
            {
                return HostManagementRouteKind.Management;
            }
            // Segments are taken as carried, the way Kestrel takes them: an empty one, a dot one and
            // an encoded one are never one of the named routes below, so a target that spells one of
            // those routes differently gets no promise over it — which is exactly how its origin
            // treated it.
            var segments = originalPath.Split('/');
            foreach (var segment in segments)
            {
                // Split keeps empty entries, so a doubled slash produces an empty segment and is
                // rejected here along with dot segments; WorkflowHost//Ping and
                // WorkflowHost/./Ping are therefore Management.
                if (segment.Length == 0 || segment == "." || segment == "..")
                {
                    return HostManagementRouteKind.Management;
                }
            }
            // Ping and Onboarding over GET become Status before the bridge check, so they hold for
            // any attached server. Comparison is case-insensitive, so workflowhost/ping matches
            // too. AdminAccess/State, which is Status for a local request, is not listed here.
            if (Is(method, "GET") && (Is(originalPath, "WorkflowHost/Ping") || Is(originalPath, "AdminAccess/Onboarding")))
            {
                // Before the peer tier is consulted: the node name those answers carry is the
                // ORIGIN's service identity, so a peer attached across the administration bridge
                // reports the same node as its user does today, exactly as a partner reports it now.
                return HostManagementRouteKind.Status;
            }
            // Past this point only a validated bridge, or an attached server id equal to self in
            // any case, can earn an answer other than Management.
            if (!isValidatedBridge && !Is(attachedServerId, "self"))
            {
                // The management API does not leave the origin installation on another
                // installation's word alone. The Admin SPA's login over the same URL is reached
                // that way by an administrator clicking through the peer portal, and the pair is
                // good only once that login succeeds — which is the test the other promises pass.
                return HostManagementRouteKind.Management;
            }
            // The renewal is executed by the attached installation and rejected there against its own
            // user store, so no amount of relaying changes who may renew.
            if (Is(method, "POST") && segments.Length >= 2 && Is(segments[0], "WorkflowHost") && Is(segments[1], "LicenseNumber"))
            {
                // Exactly WorkflowHost/LicenseNumber with nothing after it is Renewal.
                if (segments.Length == 2)
                {
                    return HostManagementRouteKind.Renewal;
                }
                // With one more segment it must be a GUID in D format, the hyphenated form, other
                // than Guid.Empty. A 32-digit GUID without hyphens fails the D format, so the
                // request stays Management; four or more segments never match.
                if (segments.Length == 3 && Guid.TryParseExact(segments[2], "D", out var id) && id != Guid.Empty)
                {
                    return HostManagementRouteKind.Renewal;
                }
            }
            // Everything else, receivers included, is management.
            return HostManagementRouteKind.Management;
        }

        /// <summary>
        /// HEAD is accepted alongside GET, POST, PUT and DELETE; other verbs such as PATCH or
        /// OPTIONS leave receiver actions as Management.
        /// </summary>
        private static bool IsReceiveVerb(string method) =>
            Is(method, "GET") || Is(method, "POST") || Is(method, "PUT") ||
            Is(method, "DELETE") || Is(method, "HEAD");

        /// <summary>
        /// One ordinal case-insensitive comparison serves verbs, relay paths, segments and the
        /// attached server id alike.
        /// </summary>
        private static bool Is(string value, string expected) =>
            string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

        /// <summary>True when the action is <c>T.Name</c> named <paramref name="methodName"/> on
        /// the exact route <paramref name="template"/>. The template is checked with the same
        /// case-insensitive comparison routing uses to match a URL, so it cannot drift out of step
        /// with what is actually dispatched.</summary>
        private static bool Matches<T>(ControllerActionDescriptor action, string methodName, string template)
        {
            return MatchesMethod<T>(action, methodName) && ExactTemplate(action, template);
        }

        /// <summary><c>T.Name</c> named <paramref name="methodName"/>, whatever its route: the
        /// controller type, the declaring type of the method, the method name and the controller
        /// name must all agree.</summary>
        private static bool MatchesMethod<T>(ControllerActionDescriptor action, string methodName)
        {
            // The Controller suffix is stripped once to compare with the descriptor's
            // ControllerName; for AdminAccessController the expected name is AdminAccess.
            var controller = typeof(T);
            var name = controller.Name.EndsWith("Controller", StringComparison.Ordinal)
                ? controller.Name[..^"Controller".Length]
                : controller.Name;
            // Requiring the method's declaring type to be the controller itself means an action
            // inherited from a base class never matches, even when its name and template agree.
            // The method name is compared case-sensitively, unlike the controller name.
            return action.ControllerTypeInfo?.AsType() == controller &&
                action.MethodInfo?.DeclaringType == controller &&
                string.Equals(action.MethodInfo.Name, methodName, StringComparison.Ordinal) &&
                Is(action.ControllerName, name);
        }

        /// <summary>
        /// A null AttributeRouteInfo gives a null template, which never equals the non-null
        /// template passed in, so an action without an attribute route never matches here.
        /// </summary>
        private static bool ExactTemplate(ControllerActionDescriptor action, string template) =>
            string.Equals(action.AttributeRouteInfo?.Template, template, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The route value is converted with the invariant culture and parsed by Guid.TryParse,
        /// which accepts several GUID formats, unlike the relay path's D-only parse; Guid.Empty is
        /// rejected in both.
        /// </summary>
        private static bool HasNonemptyGuid(RouteValueDictionary? values, string key) =>
            values is not null &&
            values.TryGetValue(key, out var raw) &&
            Guid.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), out var id) &&
            id != Guid.Empty;
    }
}
