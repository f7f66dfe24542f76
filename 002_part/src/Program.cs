/*
 * Runs a loopback-only web host that serves the editor's static files from the folder given as the
 * first argument and forwards every other request to a backend on a second port. Startup commands
 * arrive as lines on standard input, such as the backend's process id, a readiness signal and a
 * base64 startup-settings message. Each of these updates shared state kept in locals that the
 * request handler and timers also read: a backend state code, a revoked flag, the settings record
 * and two completion sources. Forwarded requests wait until the backend is marked ready. Two
 * settings endpoints are answered locally, but only within 35 seconds of startup and only to
 * callers holding the capability passed in the environment.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Primitives;
using Yarp.ReverseProxy.Forwarder;

public class Program
{
    /// <summary>
    /// Returns exit code 2 when the arguments are not exactly a fully qualified folder and two
    /// distinct ports, each from 1024 to 65535. It returns 0 after a "stop" line or the end of
    /// standard input.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        if (args.Length != 3 ||
            !Path.IsPathFullyQualified(args[0]) ||
            !int.TryParse(args[1], out var publicPort) ||
            !int.TryParse(args[2], out var backendPort) ||
            publicPort is < 1024 or > 65535 ||
            backendPort is < 1024 or > 65535 ||
            publicPort == backendPort)
            return 2;

        // The root is normalised to end in exactly one separator, so the prefix check on served
        // files cannot match a sibling folder. For example, "C:\app2\x" does not start with
        // "C:\app\".
        var root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var desktopIndex = File.ReadAllText(Path.Combine(root, "index.html"));
        var openingLogo = "data:image/png;base64," +
            Convert.ToBase64String(File.ReadAllBytes(Path.Combine(root, "images", "dravazo-logo.png")));
        // Adds a script that sets a global to the logo data URI just before the splash script, and
        // the serializer writes the URI as a quoted JavaScript string. If the exact splash tag is
        // missing, Replace leaves the page unchanged.
        desktopIndex = desktopIndex.Replace(
            "<script src=\"js/desktopSplash.js\"></script>",
            "<script>window.soupDesktopOpeningLogo=" + JsonSerializer.Serialize(openingLogo) + ";</script>" +
            "<script src=\"js/desktopSplash.js\"></script>",
            StringComparison.Ordinal);
        var origin = $"http://127.0.0.1:{publicPort}";
        var destination = $"http://127.0.0.1:{backendPort}/";
        // Measures the 35-second window that limits when the startup settings can be received or
        // served.
        var startupClock = Stopwatch.StartNew();

        // The variable is cleared right after it is read, so processes this one starts later do
        // not inherit it. Only a 64-character hex value becomes the 32-byte capability; any other
        // value leaves capabilityBytes null, which turns off the local settings endpoints.
        var startupCapability = Environment.GetEnvironmentVariable("SOUP_DESKTOP_STARTUP_CAPABILITY");
        Environment.SetEnvironmentVariable("SOUP_DESKTOP_STARTUP_CAPABILITY", null);
        byte[]? capabilityBytes = null;
        try
        {
            if (startupCapability?.Length == 64)
                capabilityBytes = Convert.FromHexString(startupCapability);
        }
        catch (FormatException)
        {
        }
        Console.WriteLine($"PARALLEL_PHASE FRONTEND_MAIN utc={DateTime.UtcNow:O}");
        Process? backend = null;
        // Holds 0 while the backend is pending, 1 once it is ready and 2 once it is rejected. The
        // only move to 1 is a compare-exchange from 0, and rejection overwrites any value with 2.
        int backendState = 0;
        var backendReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Makes sure only the first startup-config line is processed; later ones are ignored.
        int configurationReceived = 0;
        int configurationRevoked = 0;
        int queuedReported = 0;
        StartupConfiguration? configuration = null;
        // Completed both by accepted settings and by revocation, so waiting settings requests wake
        // in either case and then check the revoked flag.
        var configurationReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void MonitorBackend(object? state)
        {
            // Polled by a timer on platforms other than Windows, because Exited events are only
            // enabled on Windows.
            if (backend is { HasExited: true })
                RejectBackend();
        }

        void ExpireConfiguration(object? state) => RevokeConfiguration();

        // Fails all current and future waits on backendReady with IOException, which the handler
        // turns into a 503. It can be called more than once, since TrySetException and the
        // Exchange calls do nothing harmful on repeats.
        void RejectBackend()
        {
            Interlocked.Exchange(ref backendState, 2);
            RevokeConfiguration();
            backendReady.TrySetException(new IOException("Owned backend unavailable."));
        }

        // The flag is set before the settings are cleared, so a reader that still sees settings
        // will also see the flag on its next check.
        void RevokeConfiguration()
        {
            Interlocked.Exchange(ref configurationRevoked, 1);
            Volatile.Write(ref configuration, null);
            configurationReady.TrySetResult();
        }

        bool ValidCapability(string? value)
        {
            // Rejects everything when no capability was given. FixedTimeEquals compares the two
            // 32-byte arrays in time that does not depend on where they differ.
            if (capabilityBytes == null || value?.Length != 64)
                return false;
            try { return CryptographicOperations.FixedTimeEquals(capabilityBytes, Convert.FromHexString(value)); }
            catch (FormatException) { return false; }
        }

        // After the first attach succeeds, a later call only confirms that the same process id is
        // still running. A different id returns false, and the caller then rejects the backend.
        bool AttachBackend(int pid)
        {
            if (backend is not null)
                return backend.Id == pid && !backend.HasExited;
            try
            {
                backend = Process.GetProcessById(pid);
                // The Exited handler is attached on every platform, but events are raised only on
                // Windows. Elsewhere the 500 ms timer below detects the exit instead.
                if (OperatingSystem.IsWindows()) backend.EnableRaisingEvents = true;
                backend.Exited += (_, _) => RejectBackend();
                // Checks the process after subscribing, so an exit that happened before the
                // handler was attached is not missed.
                if (backend.HasExited) { RejectBackend(); return false; }
                return true;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                RejectBackend();
                return false;
            }
        }
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(origin);
        builder.Services.AddHttpForwarder();
        await using var app = builder.Build();
        app.UseWebSockets();

        using var backendMonitor = OperatingSystem.IsWindows()
            ? null
            : new Timer(MonitorBackend, null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
        // Fires once, 35 seconds after startup, and revokes the startup settings. Math.Max keeps
        // the due time from going negative if setup took longer than that.
        using var startupConfigurationExpiry = new Timer(
            ExpireConfiguration,
            null,
            TimeSpan.FromSeconds(Math.Max(0, 35 - startupClock.Elapsed.TotalSeconds)),
            Timeout.InfiniteTimeSpan);
        // No proxy, cookies, redirects or decompression, so backend responses, including
        // compressed bodies, pass through unchanged.
        using var client = new HttpMessageInvoker(new SocketsHttpHandler
        {
            UseProxy = false,
            UseCookies = false,
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(5)
        });
        var forwarder = app.Services.GetRequiredService<IHttpForwarder>();
        // A forwarded request that stays idle for 5 minutes is cut off.
        var forwarding = new ForwarderRequestConfig { ActivityTimeout = TimeSpan.FromMinutes(5) };
        var transformer = new PreservePublicOrigin();
        var contentTypes = new FileExtensionContentTypeProvider();
        contentTypes.Mappings[".wasm"] = "application/wasm";
        app.Run(async context =>
        {
            var requestClock = Stopwatch.StartNew();
            if (context.Request.Host.Host != "127.0.0.1" ||
                context.Request.Host.Port != publicPort)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            var path = context.Request.Path;
            if (path.StartsWithSegments("/dravazoweb", out var frontendPath))
            {
                if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method))
                {
                    context.Response.StatusCode = StatusCodes.Status405MethodNotAllowed;
                    return;
                }

                // An empty path after the prefix serves the index page.
                var relative = frontendPath.Value?.TrimStart('/') ?? "";
                if (relative.Length == 0) relative = "index.html";
                string candidate;
                try
                {
                    candidate = Path.GetFullPath(Path.Combine(root, relative));
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                // A path that resolves outside the root, for example through "../", gets a 404.
                if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                // A missing path with no extension, such as "editor/123", gets the index page. A
                // missing "app.js" still gets a 404.
                if (!File.Exists(candidate) && !Path.HasExtension(relative))
                    candidate = Path.Combine(root, "index.html");
                if (!File.Exists(candidate))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }
                // The settings file is not sent as stored: it is parsed and given a desktop flag
                // plus the current culture's date and time patterns. It is marked no-store, so
                // changes to the regional culture appear on the next load.
                if (string.Equals(relative, "appsettings.json", StringComparison.OrdinalIgnoreCase))
                {
                    var configurationText = await File.ReadAllTextAsync(candidate, context.RequestAborted);
                    var configuration = JsonNode.Parse(configurationText)!.AsObject();
                    configuration["DesktopIntegrationHostEnabled"] = true;
                    var culture = CultureInfo.CurrentCulture;
                    var date = culture.DateTimeFormat;
                    configuration["DesktopRegionalFormat"] = new JsonObject
                    {
                        ["Culture"] = culture.Name,
                        ["ShortDatePattern"] = date.ShortDatePattern,
                        ["ShortTimePattern"] = date.ShortTimePattern,
                        ["LongTimePattern"] = date.LongTimePattern,
                        ["DateSeparator"] = date.DateSeparator,
                        ["TimeSeparator"] = date.TimeSeparator,
                        ["AMDesignator"] = date.AMDesignator,
                        ["PMDesignator"] = date.PMDesignator
                    };
                    context.Response.ContentType = "application/json; charset=utf-8";
                    context.Response.Headers.CacheControl = "no-store";
                    if (!HttpMethods.IsHead(context.Request.Method))
                        await context.Response.WriteAsync(configuration.ToJsonString(), context.RequestAborted);
                    return;
                }
                // The index page is always sent from the in-memory copy that contains the injected
                // logo script.
                if (candidate == Path.Combine(root, "index.html"))
                {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    context.Response.Headers.CacheControl = "no-store";
                    if (!HttpMethods.IsHead(context.Request.Method))
                        await context.Response.WriteAsync(desktopIndex, context.RequestAborted);
                    return;
                }
                var representation = candidate;
                // A precompressed file is labelled by the name without its suffix. For example,
                // "app.js.br" gets Content-Encoding br and the content type of "app.js".
                if (candidate.EndsWith(".br"))
                {
                    context.Response.Headers.ContentEncoding = "br";
                    representation = candidate[..^3];
                }
                else if (candidate.EndsWith(".gz"))
                {
                    context.Response.Headers.ContentEncoding = "gzip";
                    representation = candidate[..^3];
                }
                context.Response.ContentType = contentTypes.TryGetContentType(representation, out var type)
                    ? type : "application/octet-stream";
                // The length is the size of the file on disk, which is the compressed size for .br
                // and .gz files.
                context.Response.ContentLength = new FileInfo(candidate).Length;
                if (!HttpMethods.IsHead(context.Request.Method))
                    await context.Response.SendFileAsync(candidate, context.RequestAborted);
                return;
            }

            if (path.StartsWithSegments("/DesktopIntegration", out var bridgePath))
            {
                await DesktopIntegrationRelay.HandleAsync(
                    context, bridgePath, origin, forwarder, client);
                return;
            }

            try
            {
                var editorConfiguration = context.Request.Path == "/WorkflowHost/DesktopEditorSettings";
                var catalogConfiguration = context.Request.Path == "/WorkflowHost/DesktopDataTableSettings";
                // These two GET endpoints are answered here only when a capability exists.
                // Otherwise the request falls through and is forwarded to the backend like any
                // other.
                if (capabilityBytes is not null && HttpMethods.IsGet(context.Request.Method) &&
                    (editorConfiguration || catalogConfiguration))
                {
                    // A missing or wrong capability header, or a caller that is not on loopback,
                    // gets a 404 rather than a 401. The response then does not reveal that the
                    // endpoint exists.
                    if (!ValidCapability(context.Request.Headers["X-Soup-Desktop-Startup"].ToString()) ||
                        context.Connection.RemoteIpAddress is null ||
                        !IPAddress.IsLoopback(context.Connection.RemoteIpAddress))
                    {
                        context.Response.StatusCode = StatusCodes.Status404NotFound;
                        return;
                    }

                    // Waits until settings arrive, the backend becomes ready or fails, or the
                    // 35-second window ends. If the window ends first, the settings are revoked so
                    // that later requests do not wait again.
                    var waitLimit = TimeSpan.FromSeconds(35) - startupClock.Elapsed;
                    if (waitLimit > TimeSpan.Zero && Volatile.Read(ref configurationRevoked) == 0)
                    {
                        try
                        {
                            await Task.WhenAny(configurationReady.Task, backendReady.Task)
                                .WaitAsync(waitLimit, context.RequestAborted);
                        }
                        catch (TimeoutException)
                        {
                            RevokeConfiguration();
                        }
                    }

                    var localConfiguration = Volatile.Read(ref configuration);
                    // All conditions are checked again after the wait, because revocation, expiry
                    // or the backend exiting may have happened during it.
                    if (localConfiguration is not null && Volatile.Read(ref configurationRevoked) == 0 &&
                        startupClock.Elapsed < TimeSpan.FromSeconds(35) &&
                        Volatile.Read(ref backendState) != 2 &&
                        backend is { HasExited: false })
                    {
                        context.Response.Headers.CacheControl = "no-store";
                        if (editorConfiguration)
                        {
                            await context.Response.WriteAsJsonAsync(
                                new
                                {
                                    localConfiguration.HideDataTablePopup,
                                    localConfiguration.HideEditorInlinePopup,
                                    localConfiguration.EditorInlinePopupSide
                                },
                                context.RequestAborted);
                        }
                        else
                        {
                            // When these checks fail, the request continues to the backend
                            // forwarding below instead of getting an error.
                            await context.Response.WriteAsJsonAsync(
                                new
                                {
                                    localConfiguration.DravaZoWebDataTableRepository,
                                    localConfiguration.DravaZoWebDataTableGroup
                                },
                                context.RequestAborted);
                        }
                        Console.WriteLine($"PARALLEL_PHASE {(editorConfiguration ? "LOCAL_EDITOR_CONFIG_SERVED" : "LOCAL_CATALOG_CONFIG_SERVED")} utc={DateTime.UtcNow:O}");
                        return;
                    }
                }

                // Only the first request that arrives while the backend is still pending logs the
                // queued marker.
                if (Volatile.Read(ref backendState) == 0 &&
                    Interlocked.Exchange(ref queuedReported, 1) == 0)
                {
                    Console.WriteLine($"PARALLEL_PHASE API_REQUEST_QUEUED utc={DateTime.UtcNow:O}");
                }
                // Each request has 90 seconds in total, counted from its arrival. Time already
                // spent waiting for local settings uses up part of that budget.
                var remaining = TimeSpan.FromSeconds(90) - requestClock.Elapsed;
                if (remaining <= TimeSpan.Zero) throw new TimeoutException();
                await backendReady.Task.WaitAsync(remaining, context.RequestAborted);
                // Even after readiness, the request fails with a 503 if the backend has since been
                // rejected or its process has exited.
                if (Volatile.Read(ref backendState) != 1 ||
                    backend is not { HasExited: false })
                    throw new IOException("Owned backend unavailable.");
            }
            catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or InvalidOperationException)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsJsonAsync(new { error = "The local Integration Soup host is not available." }, context.RequestAborted);
                return;
            }

            // Removes the body size limit for the two upload paths only. The limit can be changed
            // only while the feature is not yet read-only, which is before the body starts being
            // read.
            if (HttpMethods.IsPost(context.Request.Method) &&
                (context.Request.Path.Equals("/WorkflowHost/DravaZoDocuments/upload") ||
                 context.Request.Path.Equals("/WorkflowHost/DravaZoDocuments/upload-single")) &&
                context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
            {
                limit.MaxRequestBodySize = long.MaxValue;
            }

            var licenseResolution =
                context.Request.Path == "/SoupLicenseService/dravazoweb/access/resolve" ||
                context.Request.Path == "/forms/dravazoweb/access/resolve";
            if (licenseResolution)
                Console.WriteLine("PARALLEL_PHASE EDITOR_LICENSE_REQUEST_BEGIN");
            await forwarder.SendAsync(context, destination, client, forwarding, transformer);
            if (licenseResolution)
            {
                Console.WriteLine($"PARALLEL_PHASE EDITOR_LICENSE_REQUEST_END elapsedMs={requestClock.ElapsedMilliseconds} status={context.Response.StatusCode}");
            }
        });

        await app.StartAsync();
        Console.WriteLine("PARALLEL_FRONTEND_STARTED " + origin);
        try
        {
            // Reads commands until a "stop" line or the end of input, which is when ReadLineAsync
            // returns null.
            while (await Console.In.ReadLineAsync() is { } line && line != "stop")
            {
                // The prefix "backend-owned " is 14 characters long, so the process id starts at
                // index 14. The command is ignored once the backend state has left 0.
                if (line.StartsWith("backend-owned ", StringComparison.Ordinal) &&
                    int.TryParse(line[14..], out var ownedPid) &&
                    Volatile.Read(ref backendState) == 0)
                {
                    if (!AttachBackend(ownedPid))
                        RejectBackend();
                }
                else if (line.StartsWith("startup-config ", StringComparison.Ordinal) &&
                         Interlocked.Exchange(ref configurationReceived, 1) == 0)
                {
                    try
                    {
                        // The 32783 limit applies to the whole line, including the 15-character
                        // "startup-config " prefix. Settings that arrive late, or while no live
                        // backend is attached, are rejected through the same path as malformed
                        // input.
                        if (line.Length > 32783 || backend is null || backend.HasExited ||
                            Volatile.Read(ref backendState) == 2 ||
                            Volatile.Read(ref configurationRevoked) != 0 ||
                            startupClock.Elapsed >= TimeSpan.FromSeconds(35))
                            throw new FormatException();
                        using var document = JsonDocument.Parse(Convert.FromBase64String(line[15..]));
                        // The root must have exactly two properties, and a missing "capability" or
                        // "settings" property throws KeyNotFoundException. The settings must have
                        // exactly the five named properties, and a value of the wrong JSON kind
                        // throws InvalidOperationException.
                        if (document.RootElement.EnumerateObject().Count() != 2 ||
                            !ValidCapability(document.RootElement.GetProperty("capability").GetString()))
                            throw new FormatException();
                        var settings = document.RootElement.GetProperty("settings");
                        if (settings.EnumerateObject().Count() != 5)
                            throw new FormatException();
                        var newConfiguration = new StartupConfiguration(
                            settings.GetProperty("HideDataTablePopup").GetBoolean(),
                            settings.GetProperty("HideEditorInlinePopup").GetBoolean(),
                            settings.GetProperty("EditorInlinePopupSide").GetString()!,
                            settings.GetProperty("DravaZoWebDataTableRepository").GetString()!,
                            settings.GetProperty("DravaZoWebDataTableGroup").GetString()!);
                        Volatile.Write(ref configuration, newConfiguration);
                        // Revocation can happen between the checks above and the write. Checking
                        // again here clears the settings that were just stored.
                        if (Volatile.Read(ref configurationRevoked) != 0)
                        {
                            RevokeConfiguration();
                            continue;
                        }
                        configurationReady.TrySetResult();
                        Console.WriteLine($"PARALLEL_PHASE LOCAL_CONFIG_READY utc={DateTime.UtcNow:O}");
                    }
                    catch (Exception ex) when (ex is FormatException or JsonException
                        or InvalidOperationException or KeyNotFoundException)
                    {
                        // Any rejected message also revokes the settings, so waiting requests stop
                        // waiting and fall through to the backend.
                        RevokeConfiguration();
                        Console.WriteLine($"PARALLEL_PHASE LOCAL_CONFIG_REJECTED utc={DateTime.UtcNow:O}");
                    }
                }
                else if (line == "configuration-revoked")
                {
                    RevokeConfiguration();
                    Console.WriteLine($"PARALLEL_PHASE LOCAL_CONFIG_REVOKED utc={DateTime.UtcNow:O}");
                }
                else if (line.StartsWith("backend-ready ", StringComparison.Ordinal) &&
                         int.TryParse(line[14..], out var readyPid) &&
                         Volatile.Read(ref backendState) == 0)
                {
                    // Attaching checks that the process id is alive, or matches the one already
                    // attached. Only the first successful 0-to-1 change completes backendReady.
                    if (AttachBackend(readyPid) &&
                        Interlocked.CompareExchange(ref backendState, 1, 0) == 0)
                    {
                        backendReady.TrySetResult();
                        Console.WriteLine($"PARALLEL_API_READY utc={DateTime.UtcNow:O}");
                    }
                }
                else if (line == "backend-failed")
                {
                    RejectBackend();
                }
            }
        }
        finally
        {
            // Rejecting first fails any requests still waiting for the backend before the host
            // stops.
            RejectBackend();
            await app.StopAsync();
            if (backendMonitor is not null) await backendMonitor.DisposeAsync();
            backend?.Dispose();
        }
        return 0;
    }
}

/// <summary>
/// The five startup settings, split across the editor and catalog settings responses. It is
/// replaced as a whole rather than changed field by field.
/// </summary>
internal sealed record StartupConfiguration(
    bool HideDataTablePopup,
    bool HideEditorInlinePopup,
    string EditorInlinePopupSide,
    string DravaZoWebDataTableRepository,
    string DravaZoWebDataTableGroup);
