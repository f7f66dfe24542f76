// Tests of the desktop proxy (part 002), run as its own process on the wwwroot that ships in 010_part/wwwroot.
extern alias proxy;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

public class ProxyTests
{
    /// <summary>
    /// CallerFilePath gives the compile-time path of this file, so Root does not depend on the
    /// working directory; for a file at X/tests/ProxyTests.cs it resolves to X/010_part/wwwroot.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(SourceFolder(), "..", "010_part", "wwwroot"));
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    /// <summary>
    /// Binding to port 0 makes the OS pick an unused loopback port; the listener is stopped at once
    /// so the proxy can bind that port itself.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }

    /// <summary>Starts the proxy; hostData is the installed host service's data folder (DRAVAZO_HOST_DATA), if any.</summary>
    static Process Start(string? hostData, params string[] args)
    {
        // Uses the dotnet host that runs the tests when DOTNET_HOST_PATH is set, and otherwise the
        // dotnet found on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        if (hostData != null) start.Environment["DRAVAZO_HOST_DATA"] = hostData;
        // The extern alias proxy reference supplies the proxy's built assembly, which dotnet runs,
        // followed by the test's arguments.
        start.ArgumentList.Add(typeof(proxy::Program).Assembly.Location);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start)!;
    }

    // Starts the proxy on two free ports and returns once it reports that it listens.
    static (Process Proxy, string Origin, int BackendPort) StartProxy(string? hostData = null)
    {
        int publicPort = FreePort(), backendPort = FreePort();
        var proxy = Start(hostData, Root, publicPort.ToString(), backendPort.ToString());
        // Skips lines until the ready marker; if stdout closes first, ReadLine returns null and
        // the loop also ends, so a proxy that exited early does not hang here.
        while (proxy.StandardOutput.ReadLine() is { } line && !line.StartsWith("PARALLEL_FRONTEND_STARTED")) { }
        // Keeps draining the rest of stdout in the background so the proxy's later writes do not
        // stall on a full pipe.
        _ = proxy.StandardOutput.ReadToEndAsync();
        return (proxy, $"http://127.0.0.1:{publicPort}", backendPort);
    }

    /// <summary>
    /// Flushing makes the command line reach the proxy at once instead of staying in the input
    /// buffer.
    /// </summary>
    static void Send(Process proxy, string line) { proxy.StandardInput.WriteLine(line); proxy.StandardInput.Flush(); }

    static void Stop(Process proxy)
    {
        // Asks the proxy to stop with the stop line, and kills it only if it has not exited within
        // 10 seconds.
        if (!proxy.HasExited) { Send(proxy, "stop"); if (!proxy.WaitForExit(10000)) proxy.Kill(); }
        proxy.Dispose();
    }

    /// <summary>
    /// Each case must exit with code 2: a relative root, public port 80, equal public and back-end
    /// ports, and a missing back-end port.
    /// </summary>
    [Theory]
    [InlineData("relative/wwwroot", "42180", "42184")]
    [InlineData(null, "80", "42184")]
    [InlineData(null, "42180", "42180")]
    [InlineData(null, "42180", null)]
    public void BadArgumentsExitWithTwo(string? root, string publicPort, string? backendPort)
    {
        // A null root becomes the real Root, and null entries are dropped, so the last case passes
        // only two arguments.
        using var proxy = Start(null, new[] { root ?? Root, publicPort, backendPort }.Where(a => a != null).ToArray());
        Assert.True(proxy.WaitForExit(30000));
        Assert.Equal(2, proxy.ExitCode);
    }

    [Fact]
    public async Task EditorPageGetsTheLogoBeforeTheSplashScript()
    {
        var (proxy, origin, _) = StartProxy();
        try
        {
            var page = await Http.GetStringAsync(origin + "/dravazoweb/");
            var logo = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Root, "images", "dravazo-logo.png")));
            // Checks both the inlined logo data URI and its order: the logo variable is set in a
            // script placed before the splash script tag.
            Assert.Contains($"<script>window.soupDesktopOpeningLogo=\"{logo}\";</script><script src=\"js/desktopSplash.js\"></script>", page);
            var script = await Http.GetAsync(origin + "/dravazoweb/js/desktopSplash.js");
            Assert.Equal(HttpStatusCode.OK, script.StatusCode);
            Assert.Contains("soupDesktopOpeningLogo", await script.Content.ReadAsStringAsync());
        }
        finally { Stop(proxy); }
    }

    [Fact]
    public async Task RequestIsForwardedOnlyAfterBackendReady()
    {
        var (proxy, origin, backendPort) = StartProxy();
        var arrival = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var backend = WebApplication.Create();
        backend.Urls.Add($"http://127.0.0.1:{backendPort}");
        // Records host, path and query of the request that reaches the back end, then answers
        // pong.
        backend.Run(async context => { arrival.TrySetResult(context.Request.Host + context.Request.Path + context.Request.QueryString); await context.Response.WriteAsync("pong"); });
        await backend.StartAsync();
        try
        {
            var answer = Http.GetAsync(origin + "/WorkflowHost/Ping?x=1");
            // A one-second wait shows the request is held while the proxy has not been told the
            // back end is ready.
            await Task.Delay(1000);
            Assert.False(arrival.Task.IsCompleted);
            Send(proxy, $"backend-ready {Environment.ProcessId}");
            var response = await answer;
            Assert.Equal("pong", await response.Content.ReadAsStringAsync());
            // The backend sees the public origin's host, which its same-origin checks compare with.
            Assert.Equal(new Uri(origin).Authority + "/WorkflowHost/Ping?x=1", await arrival.Task);
        }
        finally { Stop(proxy); }
    }

    [Fact]
    public async Task BackendFailedGives503()
    {
        var (proxy, origin, _) = StartProxy();
        try
        {
            var answer = Http.GetAsync(origin + "/WorkflowHost/Ping");
            // The failure arrives while the first request is pending; both that request and a
            // later one get 503.
            Send(proxy, "backend-failed");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await answer).StatusCode);
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Http.GetAsync(origin + "/WorkflowHost/Ping")).StatusCode);
        }
        finally { Stop(proxy); }
    }

    // The relay finds the installed host where the service keeps its address (its data folder) and reports a started
    // service connected once the routes it probes answer (local access without sign-in on).
    [Fact]
    public async Task RelayReportsAStartedServiceConnected()
    {
        using var host = new Tests.HostProcess();
        Directory.CreateDirectory(host.Security);
        // Turns on local access without sign-in, the setting the relay's probed routes depend on
        // here.
        File.WriteAllText(Path.Combine(host.Security, "AdminSecurity.json"), "{\"Providers\":{\"LocalAccessWithoutSignInEnabled\":true}}");
        host.Start();
        // Passing host.Data sets DRAVAZO_HOST_DATA, where the proxy finds HostUrl.txt written by
        // HostProcess.
        var (proxy, origin, _) = StartProxy(host.Data);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, origin + "/DesktopIntegration/status");
            request.Headers.Add("X-Soup-Desktop-Integrations", "1");
            Assert.Equal("{\"status\":\"connected\"}", await (await Http.SendAsync(request)).Content.ReadAsStringAsync());
        }
        finally { Stop(proxy); }
    }

    [Fact]
    public void StopLineExitsWithZero()
    {
        var (proxy, _, _) = StartProxy();
        using (proxy)
        {
            // Unlike Stop, this test keeps the process to check that the stop line ends it with
            // exit code 0 rather than by a kill.
            Send(proxy, "stop");
            Assert.True(proxy.WaitForExit(10000));
            Assert.Equal(0, proxy.ExitCode);
        }
    }
}
