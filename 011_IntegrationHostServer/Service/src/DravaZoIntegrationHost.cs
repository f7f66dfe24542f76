/*
 * The integration host's service program (DravaZoIntegrationHost). It sets the platform (on Linux the
 * service platform, whose data lives where the installer puts it, under / , or under the folder the
 * DRAVAZO_HOST_DATA setting names), runs the certificate commands, handles install, uninstall and
 * start through the Windows service control, and otherwise runs the host as the stand-alone service
 * on SharedSettings.HostUrl until it is told to stop (SIGTERM or Ctrl+C, or the Windows service
 * control). The desktop launcher's arguments start the desktop back end instead.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.ServiceProcess;
using DravaZo;
using DravaZo.Functions;
using IntegrationHost.Server;
using NLog;
using NLog.Config;
using NLog.Targets;

const string ServiceName = "IntegrationSoupHostService";
const string LegacyServiceName = "DravaZoIntegrationHostServer";

if (args is ["--desktop-product" or "--desktop-experiment", ..])
    return (int)typeof(WorkflowHostService).Assembly.EntryPoint!.Invoke(null, [args])!;

// Set the platform before anything reads SharedSettings.
var data = Environment.GetEnvironmentVariable("DRAVAZO_HOST_DATA");
if (OperatingSystem.IsLinux())
    EnvironmentFunctions.SetInstance(string.IsNullOrEmpty(data) ? new EnvironmentFunctionsLinuxService() : new EnvironmentFunctionsLinuxService
    {
        ProgramDataPath = data,
        LocalApplicationDataPath = Path.Combine(data, "LocalAppData"),
        ApplicationDataPath = Path.Combine(data, "Settings")
    });
else
    EnvironmentFunctions.SetInstance(new EnvironmentFunctionsWithoutUI());

if (HostCertificateCommandLine.TryRun(args, Console.Out, out var exitCode))
    return exitCode;

switch (args)
{
    case ["install"] when OperatingSystem.IsWindows():
        return Sc($"create {ServiceName} binPath= \"\\\"{Environment.ProcessPath}\\\"\" start= auto DisplayName= \"DravaZo Integration Host\"");
    case ["uninstall"] when OperatingSystem.IsWindows():
        return Sc("delete " + (ServiceController.GetServices().Any(service => service.ServiceName == ServiceName) ? ServiceName : LegacyServiceName));
    case ["start"] when OperatingSystem.IsWindows():
        using (var service = new ServiceController(ServiceName))
            service.Start();
        return 0;
    case ["install" or "uninstall" or "start"]:
        Console.Error.WriteLine("install, uninstall and start control the Windows service. On Linux the system's service manager runs this program without arguments (README).");
        return 2;
    case not []:
        Console.Error.WriteLine("Usage: DravaZoIntegrationHost [install | uninstall | start | " + HostCertificateCommandLine.UpgradeAssessmentVerb + " [--recovery-package <file>]]");
        return 2;
}

var logging = new LoggingConfiguration();
logging.AddRule(NLog.LogLevel.Info, NLog.LogLevel.Fatal, new FileTarget("host")
{
    FileName = Path.Combine(EnvironmentFunctions.Instance.LocalApplicationDataPath, "Logs", "integration-host.log"),
    KeepFileOpen = false,
    ArchiveAboveSize = 3048576,
    MaxArchiveFiles = 5
}, "*");
LogManager.Configuration = logging;
// The configurator saves this default when no address is set.
SharedSettings.HostUrl ??= "http://localhost:22000";

if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
{
    ServiceBase.Run(new IntegrationHostWindowsService());
    return 0;
}

var host = new WorkflowHostService();
host.Start();
Console.WriteLine("Integration host started on " + SharedSettings.HostUrl);
using var stop = new ManualResetEventSlim();
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Set(); });
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal => { signal.Cancel = true; stop.Set(); });
stop.Wait();
host.Stop();
Console.WriteLine("Integration host stopped.");
LogManager.Shutdown();
return 0;

[SupportedOSPlatform("windows")]
static int Sc(string arguments)
{
    using var sc = Process.Start(new ProcessStartInfo("sc.exe", arguments) { UseShellExecute = false })!;
    sc.WaitForExit();
    return sc.ExitCode;
}

/// <summary>The host run by the Windows service control.</summary>
[SupportedOSPlatform("windows")]
internal sealed class IntegrationHostWindowsService : ServiceBase
{
    private readonly WorkflowHostService host = new();

    public IntegrationHostWindowsService() => ServiceName = "IntegrationSoupHostService";

    protected override void OnStart(string[] args) => host.Start();

    protected override void OnStop() => host.Stop();
}
