// Tests of the tools: the URL binder (008) and ProcessAsUser (009) run as their own processes; both keep their results
// in the shared settings (<CommonApplicationData>/Landario/SharedSettings/<name>.txt), which these tests read.
// The Configurator (004) is WPF and does not run here: its recovery code is tested through the back end call it makes.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DravaZo.Functions;
using IntegrationHost.Server;
using Xunit;

public class ToolsTests
{
    /// <summary>
    /// The tools keep their results here, under the machine-wide application data folder. The tests
    /// read and write the same folder.
    /// </summary>
    static readonly string Settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Landario", "SharedSettings");

    static string Setting(string name) => File.ReadAllText(Path.Combine(Settings, name + ".txt"));

    static Process Start(string assembly, IDictionary<string, string>? environment, params string[] args)
    {
        // The tool's dll is run through the dotnet host named in DOTNET_HOST_PATH, or through
        // dotnet on the PATH when that variable is unset.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The given variables override the inherited environment for the child process only.
        foreach (var pair in environment ?? new Dictionary<string, string>()) start.Environment[pair.Key] = pair.Value;
        return Process.Start(start)!;
    }

    static (int ExitCode, string Output) Run(string assembly, IDictionary<string, string>? environment, params string[] args)
    {
        using var process = Start(assembly, environment, args);
        // Closing stdin gives a tool that reads input an end of stream. Output is read to the end
        // before WaitForExit, so a full pipe cannot stall the child.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output);
    }

    [Fact]
    public void UrlBinderCreatesAClientCertificate()
    {
        // The certificate goes to the user's personal store, which .NET keeps under $HOME on Linux.
        string home = Directory.CreateTempSubdirectory("urlbinder-").FullName;
        try
        {
            string name = "ToolsTest" + Guid.NewGuid().ToString("N");
            // A unique name ensures the certificate found below comes from this run.
            var (exitCode, output) = Run("UrlBinderForDravaZo", new Dictionary<string, string> { ["HOME"] = home }, "createclientcertificate=yes", "certificatename=" + name);
            Assert.Equal(0, exitCode);
            Assert.Contains("Success", output);
            // Exactly one .pfx file must exist anywhere under the temporary home.
            var file = Assert.Single(Directory.GetFiles(home, "*.pfx", SearchOption.AllDirectories));
            // The pfx is loaded with no password.
            using var certificate = X509CertificateLoader.LoadPkcs12FromFile(file, null);
            Assert.Equal("CN=" + name, certificate.Subject);
            Assert.True(certificate.HasPrivateKey);
            // The certificate must carry an enhanced key usage extension that includes the OID
            // checked here.
            Assert.Contains(certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>(), oid => oid.Value == "1.3.6.1.5.5.7.3.2");
        }
        finally { Directory.Delete(home, true); }
    }

    [Fact]
    public void UrlBinderReportsThatBindingNeedsWindows()
    {
        // Binding a URL off Windows fails with exit code 1. The same error is printed and also
        // written to LastUrlBinderError.
        var (exitCode, output) = Run("UrlBinderForDravaZo", null, "url=http://localhost:22000", "applicationid=c5198a6b-9e11-4535-a634-2b47154dcfc5");
        Assert.Equal(1, exitCode);
        Assert.Contains("needs Windows", output);
        Assert.Contains("needs Windows", Setting("LastUrlBinderError"));
    }

    // Each licence call ends refused by the stand-in licence server, and the error lands in LastProcessAsUserError.
    [Theory]
    [InlineData("WorkflowHost/Check", "CheckWorkflowHostLicense", "1.0", "instance-1")]
    [InlineData("WorkflowHost/Update", "UpdateWorkflowHost", "instance-1", "Host one")]
    [InlineData("WorkflowHost/AddWorkflow", "AddWorkflowToWorkflowHost", "Workflow one", "workflow-1", "instance-1")]
    [InlineData("WorkflowHost/RemoveWorkflow", "RemoveWorkflowFromWorkflowHost", "workflow-1", "instance-1")]
    public void ProcessAsUserRecordsTheRefusal(string path, string command, params string[] rest)
    {
        // Binding to port 0 lets the system pick a free port. The listener is stopped right away
        // so the licence server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = Start("LicenseServer", null, port.ToString());
        Assert.StartsWith("LICENSE_SERVER_READY", server.StandardOutput.ReadLine());
        string urlFile = Path.Combine(Settings, "LicenseServerUrl.txt"), errorFile = Path.Combine(Settings, "LastProcessAsUserError.txt");
        // The previous licence URL is saved so the finally block can put it back in the shared
        // settings.
        string? previousUrl = File.Exists(urlFile) ? File.ReadAllText(urlFile) : null;
        try
        {
            Directory.CreateDirectory(Settings);
            File.WriteAllText(urlFile, $"http://127.0.0.1:{port}/");
            // The old error file is deleted, so the text read later comes only from this run.
            File.Delete(errorFile);
            // ProcessAsUser gets the command, a fresh GUID, then the case's own arguments.
            var (exitCode, _) = Run("ProcessAsUser", null, new[] { command, Guid.NewGuid().ToString() }.Concat(rest).ToArray());
            // The tool exits with 0 even though the server refused; the refusal is only recorded
            // in the error file.
            Assert.Equal(0, exitCode);
            string error = File.ReadAllText(errorFile);
            Assert.Contains($"refused {path}: 403", error);
            Assert.Contains("refuses every request", error);
        }
        finally
        {
            if (previousUrl == null) File.Delete(urlFile); else File.WriteAllText(urlFile, previousUrl);
            server.StandardInput.WriteLine("stop");
            if (!server.WaitForExit(10000)) server.Kill();
        }
    }

    // The code the Configurator shows (window button or "recovery-code"): five groups of four, new each time, and
    // only its hash is kept in the host's security store.
    [Fact]
    public void ConfiguratorRecoveryCodeIsKeptOnlyAsItsHash()
    {
        // If reading Instance throws, no instance has been set yet, so one without UI is installed
        // first.
        try { _ = EnvironmentFunctions.Instance; } catch { EnvironmentFunctions.SetInstance(new EnvironmentFunctionsWithoutUI()); }
        string code = AdminSecurityService.GenerateRecoveryCodeFromLocalTool();
        // The code is five groups of four joined by dashes. The alphabet leaves out I, O, 0 and 1.
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}(-[A-HJ-NP-Z2-9]{4}){4}$", code);
        Assert.NotEqual(code, AdminSecurityService.GenerateRecoveryCodeFromLocalTool());
        string state = File.ReadAllText(Path.Combine(EnvironmentFunctions.Instance.ProgramDataPath, "Landario", "AdminSecurity", "AdminSecurity.json"));
        // The store holds the upper-case hex SHA-256 of the code's UTF-8 bytes, taken with the
        // dashes removed.
        Assert.Contains(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code.Replace("-", "")))), state);
        Assert.DoesNotContain(code.Replace("-", ""), state);
    }
}
