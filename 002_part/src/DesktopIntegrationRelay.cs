/*
 * Relays a short list of read-only GET requests from a page on this machine to a host service
 * installed locally, and reports that service's health. HandleAsync checks each request, then
 * either answers /status or forwards an allowed route. TryGetInstalledHost reads the service
 * address from a shared settings file on each call, so a change to that file applies to the next
 * request. WriteStatusAsync chains probes through ProbeAsync, and the nested transformer strips
 * credentials and forwarding headers in both directions.
 */
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Microsoft.Win32;
using System.Net;
using System.Text.Json;
using Yarp.ReverseProxy.Forwarder;

internal static class DesktopIntegrationRelay
{
    private const string RequestHeader = "X-Soup-Desktop-Integrations";
    /// <summary>
    /// ActivityTimeout limits idle time between operations on a forwarded request, not its total
    /// length.
    /// </summary>
    private static readonly ForwarderRequestConfig Forwarding = new() { ActivityTimeout = TimeSpan.FromSeconds(15) };

    public static async Task HandleAsync(HttpContext context, PathString path, string origin, IHttpForwarder forwarder, HttpMessageInvoker client)
    {
        // A request must be a GET, carry the marker header with value "1" and come from a loopback
        // address. Origin and Sec-Fetch-Site are compared only when present, so a client that
        // omits them passes these two checks. Any failure answers 404, the same as an unknown
        // route.
        if (!HttpMethods.IsGet(context.Request.Method) || context.Request.Headers[RequestHeader] != "1" || context.Connection.RemoteIpAddress is null ||
            !IPAddress.IsLoopback(context.Connection.RemoteIpAddress) ||
            (context.Request.Headers.Origin.Count > 0 && context.Request.Headers.Origin != origin) ||
            (context.Request.Headers["Sec-Fetch-Site"].Count > 0 && context.Request.Headers["Sec-Fetch-Site"] != "same-origin"))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        context.Response.Headers.CacheControl = "no-store";
        if (path == "/status") { await WriteStatusAsync(context, client); return; }
        // For example, "/MessageLog/abc" becomes "MessageLog/abc". The match in IsReadRoute is
        // exact and case-sensitive.
        var route = path.Value?.TrimStart('/') ?? string.Empty;
        if (!IsReadRoute(route) || !TryGetInstalledHost(out var host))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        await forwarder.SendAsync(context, host.AbsoluteUri, client, Forwarding, new LocalIntegrationTransformer(route, host));
    }

    /// <summary>
    /// MessageLog needs exactly two segments, with the second a GUID. "MessageLog/1/2" and
    /// "MessageLog" both fail.
    /// </summary>
    private static bool IsReadRoute(string route) => route is "WorkflowHost/Ping" or "AdminAccess/State" or "WorkflowListWithServerNotifications" or "Notification" or "AdminAccess/Onboarding" or "AttachedServer" or "AttachedServer/Selection" || route.Split('/') is ["MessageLog", var id] && Guid.TryParse(id, out _);

    private static bool TryGetInstalledHost(out Uri host)
    {
        host = null!;
        // On Windows, a missing service registration means no host, even when the settings file
        // exists.
        if (OperatingSystem.IsWindows() && !HasWindowsService()) return false;
        // Where the host service keeps its shared settings: on Linux its data folder, / unless DRAVAZO_HOST_DATA names another.
        var root = OperatingSystem.IsWindows() ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : Environment.GetEnvironmentVariable("DRAVAZO_HOST_DATA") is { Length: > 0 } data ? data : "/";
        var file = Path.Combine(root, "Landario", "SharedSettings", "HostUrl.txt");
        string? value;
        // A missing file gives null, which fails the blank check below. Read and permission errors
        // also return false.
        try { value = File.Exists(file) ? File.ReadAllText(file).Trim() : null; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        if (string.IsNullOrWhiteSpace(value)) return false;
        value = value
            .Replace("://+", "://" + Environment.MachineName, StringComparison.Ordinal)
            .Replace("://*", "://" + Environment.MachineName, StringComparison.Ordinal);
        if (!Uri.TryCreate(value, UriKind.Absolute, out var candidate) ||
            candidate.Scheme is not ("http" or "https") ||
            !string.IsNullOrEmpty(candidate.UserInfo) ||
            candidate.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(candidate.Query) ||
            !string.IsNullOrEmpty(candidate.Fragment) ||
            candidate.Port is < 1 or > 65535 ||
            !candidate.IsLoopback && !string.Equals(candidate.Host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return false;
        // The trailing slash makes new Uri(host, route) append the route instead of replacing a
        // path segment.
        host = new Uri(candidate.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }

    private static bool HasWindowsService()
    {
        if (!OperatingSystem.IsWindows()) return false;
        // Either of the two service registrations is enough.
        using var modern = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\IntegrationSoupHostService");
        if (modern is not null) return true;
        using var legacy = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DravaZoIntegrationHostServer");
        return legacy is not null;
    }


    private static async Task WriteStatusAsync(HttpContext context, HttpMessageInvoker client)
    {
        // A missing host is still reported with a normal JSON reply, not an error status.
        if (!TryGetInstalledHost(out var host)) { await context.Response.WriteAsJsonAsync(new { status = "missing" }, context.RequestAborted); return; }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        // All three probes share this token, so the 4 seconds cover them together, and a client
        // disconnect also cancels them.
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        string status;
        try
        {
            status = await ProbeAsync(client, host, "WorkflowHost/Ping", "InstanceId", timeout.Token);
            // Each later probe runs only while the result is still "connected", so the first
            // failing probe decides the status.
            if (status == "connected") status = await ProbeAsync(client, host, "WorkflowListWithServerNotifications", "Workflows", timeout.Token);
            if (status == "connected") status = await ProbeAsync(client, host, "Notification", null, timeout.Token);
        }
        catch (JsonException) { status = "incompatible"; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            // If the client has gone away, nothing is written.
            if (context.RequestAborted.IsCancellationRequested) return;
            status = "unreachable";
        }
        await context.Response.WriteAsJsonAsync(new { status }, context.RequestAborted);
    }

    private static async Task<string> ProbeAsync(HttpMessageInvoker client, Uri host, string route, string? expectedProperty, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(host, route));
        using var response = await client.SendAsync(request, cancellationToken);
        // 401, 403 and any 3xx map to "signInRequired". Every other non-success status maps to
        // "incompatible".
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden || (int)response.StatusCode is >= 300 and < 400) return "signInRequired";
        if (!response.IsSuccessStatusCode)
        {
            return "incompatible";
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // A body that is not valid JSON throws JsonException, which WriteStatusAsync reports as
        // "incompatible".
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        // With a property name, the root must be an object that has that property, matched without
        // case. Without one, the root must be an array.
        return expectedProperty is not null
            ? document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.EnumerateObject().Any(property => string.Equals(property.Name, expectedProperty, StringComparison.OrdinalIgnoreCase))
                ? "connected" : "incompatible"
            : document.RootElement.ValueKind == JsonValueKind.Array ? "connected" : "incompatible";
    }
    private sealed class LocalIntegrationTransformer(string route, Uri host) : HttpTransformer
    {
        public override async ValueTask TransformRequestAsync(HttpContext context, HttpRequestMessage request, string destinationPrefix, CancellationToken cancellationToken)
        {
            await base.TransformRequestAsync(context, request, destinationPrefix, cancellationToken);
            request.RequestUri = new Uri(host, route + context.Request.QueryString);
            request.Headers.Host = host.Authority;
            // Browser credentials, the relay marker and forwarding headers never reach the host
            // service.
            foreach (var header in new[] { "Cookie", "Authorization", "Origin", "Referer", RequestHeader, "X-IntegrationHost-CSRF", "X-Soup-Desktop-Startup", "Forwarded", "X-Forwarded-For", "X-Forwarded-Host", "X-Forwarded-Proto", "X-Forwarded-Prefix" }) request.Headers.Remove(header);
        }
        public override async ValueTask<bool> TransformResponseAsync(HttpContext context, HttpResponseMessage response, CancellationToken cancellationToken)
        {
            var copied = await base.TransformResponseAsync(context, response, cancellationToken);
            // These headers are removed after the base copy, so the host service cannot set
            // cookies, redirect the page or grant CORS access through the relay.
            context.Response.Headers.Remove("Set-Cookie");
            context.Response.Headers.Remove("Location");
            context.Response.Headers.Remove("Access-Control-Allow-Origin");
            context.Response.Headers.Remove("Access-Control-Allow-Credentials");
            return copied;
        }
    }
}
