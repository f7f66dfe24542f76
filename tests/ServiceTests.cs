// The integration host's service program (DravaZoIntegrationHost) and the desktop back end (DravaZoDesktopServer) run as
// their own processes from the test's folder, each with its own data folder and a free loopback port.
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Tests;

/// <summary>One started back end: the service (its data under DRAVAZO_HOST_DATA, its address in HostUrl.txt) or the desktop back end.</summary>
public sealed class HostProcess : IDisposable
{
    [DllImport("libc", SetLastError = true)]
    static extern int kill(int pid, int signal);

    public readonly string Data = Directory.CreateTempSubdirectory("backend-").FullName;
    public readonly int Port = Flow.FreePort();
    public readonly CookieContainer Cookies = new();
    public readonly HttpClient Http;
    public readonly StringBuilder Output = new();
    bool desktop;
    public Process Process { get; private set; } = null!;
    readonly bool https;
    public string Url => $"{(https ? "https" : "http")}://127.0.0.1:{Port}";
    public string Settings => Path.Combine(Data, "Landario", "SharedSettings");
    public string Security => Path.Combine(Data, "Landario", "AdminSecurity");
    public string Workflows => Path.Combine(Data, "landario", "DravaZoIntegrationServer", "Workflows");

    /// <summary>With https the service presents its managed listener certificate, which the tests check themselves.</summary>
    public HostProcess(bool https = false)
    {
        this.https = https;
        Http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
        { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(60) };
        Directory.CreateDirectory(Settings);
        File.WriteAllText(Path.Combine(Settings, "HostUrl.txt"), Url);
    }

    /// <summary>Runs a program of the test's folder through dotnet, with the service's data folder set.</summary>
    public Process Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["DRAVAZO_HOST_DATA"] = Data;
        return Process.Start(start)!;
    }

    /// <summary>Starts the service (no arguments) or the desktop back end and waits for its ready line.</summary>
    public HostProcess Start(bool desktop = false)
    {
        this.desktop = desktop;
        Process = desktop ? Run("DravaZoDesktopServer", "--desktop-experiment", Path.Combine(Data, "desktop"), Port.ToString()) : Run("DravaZoIntegrationHost");
        var ready = new TaskCompletionSource();
        void Read(string? line)
        {
            if (line == null) { ready.TrySetResult(); return; }
            lock (Output) Output.AppendLine(line);
            if (line.StartsWith(desktop ? "DESKTOP_HOST_STARTED" : "Integration host started on")) ready.TrySetResult();
        }
        Process.OutputDataReceived += (_, e) => Read(e.Data);
        Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.AppendLine(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        Assert.True(ready.Task.Wait(90000) && !Process.HasExited, "The back end did not start:\n" + Output);
        return this;
    }

    /// <summary>Sends SIGTERM (the service) or the stop line (the desktop back end) and waits for the exit.</summary>
    public int Stop()
    {
        if (Process.HasExited) return Process.ExitCode;
        if (desktop) Process.StandardInput.WriteLine("stop");
        else kill(Process.Id, 15);
        Assert.True(Process.WaitForExit(60000), "The back end did not stop:\n" + Output);
        Process.WaitForExit();
        return Process.ExitCode;
    }

    /// <summary>Sends a request with optional JSON body and headers; answers the status and the JSON reply (null when none).</summary>
    public (HttpStatusCode Status, JsonNode? Body, HttpResponseMessage Response) Send(HttpMethod method, string path, object? body = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(method, path);
        if (body != null) request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        var response = Http.Send(request);
        var text = response.Content.ReadAsStringAsync().Result;
        return (response.StatusCode, text.Length > 0 && text.TrimStart()[0] is '{' or '[' ? JsonNode.Parse(text) : null, response);
    }

    public (HttpStatusCode Status, JsonNode? Body, HttpResponseMessage Response) Get(string path, params (string, string)[] headers) => Send(HttpMethod.Get, path, null, headers);

    /// <summary>The certificate a new TLS connection to the host is given.</summary>
    public X509Certificate2 ServerCertificate()
    {
        using var tcp = new TcpClient("127.0.0.1", Port);
        using var tls = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        tls.AuthenticateAsClient("127.0.0.1");
        return X509CertificateLoader.LoadCertificate(tls.RemoteCertificate!.GetRawCertData());
    }

    public void Dispose()
    {
        try { if (Process is { HasExited: false }) { Process.Kill(true); Process.WaitForExit(); } } catch (InvalidOperationException) { }
        Http.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>The processes started here serve the certificate revocation list on the same default port: one at a time.</summary>
[CollectionDefinition("HostProcess", DisableParallelization = true)]
public sealed class HostProcessCollection { }

[Collection("HostProcess")]
public class ServiceTests
{
    // The service starts on the loopback address of its HostUrl setting, runs the MLLP workflow kept in its data
    // folder, serves its routes and stops cleanly on SIGTERM.
    [Fact]
    public void Service_runs_its_workflows_on_its_url_and_stops_on_sigterm()
    {
        using var host = new HostProcess();
        Guid workflow = Flow.Id();
        int mllp = Flow.FreePort();
        var receiver = Flow.S<DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting>(workflow,
            new { Server = "127.0.0.1", Port = mllp, MessageType = DravaZo.Functions.MessageTypes.HL7V2, ReturnApplicationAccept = true });
        Directory.CreateDirectory(Path.Combine(host.Workflows, workflow.ToString()));
        File.WriteAllText(Path.Combine(host.Workflows, workflow.ToString(), "1.hl7Workflow"),
            new Newtonsoft.Json.Linq.JObject { ["Name"] = "Service workflow", ["WorkflowId"] = workflow.ToString(), ["WorkflowPattern"] = new Newtonsoft.Json.Linq.JArray(receiver) }.ToString());
        host.Start();

        Assert.Contains("MSA|AA|MSG0001", Flow.MllpSend(mllp, Flow.Hl7));
        var ping = host.Get("WorkflowHost/Ping").Status;
        // Outside the desktop the host manages its certificates: the authority and its files exist.
        Assert.True(File.Exists(Path.Combine(host.Security, "Certificates", "authority.json")));
        Assert.Equal(0, host.Stop());
        Assert.Contains("Integration host stopped.", host.Output.ToString());
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", mllp));
        // The route the desktop proxy probes (WorkflowHostController).
        Assert.Equal(HttpStatusCode.OK, ping);
    }

    // Arguments the program does not know end with its usage and exit code 2; the Windows service commands say on
    // Linux that the system's service manager runs the program.
    [Theory]
    [InlineData("--no-such-option")]
    [InlineData("install")]
    [InlineData("start")]
    public void Unknown_command_lines_end_with_exit_code_2(string argument)
    {
        using var host = new HostProcess();
        using var process = host.Run("DravaZoIntegrationHost", argument);
        var error = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        Assert.Equal(2, process.ExitCode);
        Assert.Contains(argument == "--no-such-option" ? "Usage: DravaZoIntegrationHost" : "Windows service", error);
    }
}
