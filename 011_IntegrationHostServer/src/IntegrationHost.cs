/*
 * Starts the desktop backend for Linux or macOS. The top-level statements check the launch
 * arguments, build the platform environment and hand off to DesktopExperiment.Run, turning any
 * startup exception into exit code 1. Run checks the data directory, locks it, installs the
 * environment, copies bundled tables in product mode, sets up logging and the host URLs, and
 * starts the host. It then waits on standard input for "stop" or end of input before shutting
 * down.
 */
using System.Diagnostics;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.WCF;
using IntegrationHost.Server;
using NLog;
using NLog.Config;
using NLog.Targets;

// Runs only on Linux or macOS with exactly three arguments, the first being one of the two mode
// flags; anything else exits with code 2 before any environment is built.
if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS() ||
    args.Length != 3 ||
    args[0] is not ("--desktop-product" or "--desktop-experiment"))
{
    Console.Error.WriteLine("Launch this backend through DravaZo for Linux or Mac.");
    return 2;
}

try
{
    // The platform constructors throw InvalidOperationException when no usable per-user folder is
    // found, which the general catch below reports as exit code 1.
    EnvironmentFunctionsWithoutUI environment = OperatingSystem.IsMacOS()
        ? new EnvironmentFunctionsMac()
        : new EnvironmentFunctionsLinux();
    return DesktopExperiment.Run(args, environment);
}
catch (UnauthorizedAccessException exception) when (OperatingSystem.IsLinux() && args[0] == "--desktop-product")
{
    Console.Error.WriteLine("DESKTOP_STARTUP_ERROR DravaZo cannot access its installed Linux data. The DEB installer configures /Landario/DravaZoDesktop and the shared table directories for the installing user. Reinstall with Ubuntu App Center from your desktop session or sudo apt install --reinstall ./DravaZo-Desktop-Setup.deb as the user who will run DravaZo. " + exception.Message);
    return 1;
}
catch (Exception exception)
{
    Console.Error.WriteLine("DESKTOP_STARTUP_ERROR " + exception.Message);
    return 1;
}

/// <summary>
/// Linux environment with a fixed data root instead of one under the user profile; the table root
/// is the file system root.
/// </summary>
internal sealed class EnvironmentFunctionsLinux : DesktopEnvironmentFunctions
{
    /// <summary>
    /// The per-user folder is fetched with DoNotVerify, so it need not exist yet; it only has to be
    /// non-blank and fully qualified for the constructor to succeed.
    /// </summary>
    internal EnvironmentFunctionsLinux()
    {
        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrWhiteSpace(local) || !Path.IsPathFullyQualified(local))
            throw new InvalidOperationException("A writable per-user Linux data directory is required.");

        // The Linux package configures this data directory and the shared table directories.
        TableProgramDataPath = "/";
        ProgramDataPath = "/Landario/DravaZoDesktop";
        // Local and settings data are subfolders of the fixed root, not of the user's profile.
        this.LocalApplicationDataPath = Path.Combine(ProgramDataPath, "LocalAppData");
        ApplicationDataPath = Path.Combine(ProgramDataPath, "Settings");
    }
}

/// <summary>
/// macOS environment that keeps every path under the user's local application data folder.
/// </summary>
internal sealed class EnvironmentFunctionsMac : DesktopEnvironmentFunctions
{
    internal EnvironmentFunctionsMac()
    {
        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify);
        if (string.IsNullOrWhiteSpace(local) || !Path.IsPathFullyQualified(local))
            throw new InvalidOperationException("A writable per-user Mac data directory is required.");

        // On macOS the data, including the shared tables, stays inside the user's profile.
        ProgramDataPath = Path.Combine(local, "Landario", "DravaZoDesktop");
        // Tables share the data root, so bundled tables are copied under this profile folder
        // rather than a machine-wide one.
        TableProgramDataPath = ProgramDataPath;
        this.LocalApplicationDataPath = Path.Combine(ProgramDataPath, "LocalAppData");
        ApplicationDataPath = Path.Combine(ProgramDataPath, "Settings");
    }
}

namespace IntegrationHost.Server
{
/// <summary>
/// Holds the one startup routine used by both launch modes.
/// </summary>
internal static class DesktopExperiment
{
    /// <summary>
    /// Runs the host either in desktop product mode or as an isolated experiment
    /// with its own empty data directory, listening on the given loopback port.
    /// Reads standard input until "stop" or end of input, then stops the host.
    /// </summary>
    internal static int Run(string[] args, EnvironmentFunctionsWithoutUI? desktopEnvironment = null)
    {
        DesktopEditorHost.Enable();
        var startupClock = Stopwatch.StartNew();
        // Each phase line shows milliseconds since Run began, with one decimal place, plus a
        // round-trip UTC timestamp.
        WorkflowHostService.DesktopStartupPhaseObserver = phase =>
            Console.WriteLine($"DESKTOP_PHASE {phase} elapsedMs={startupClock.Elapsed.TotalMilliseconds:F1} utc={DateTime.UtcNow:O}");
        WorkflowHostService.DesktopStartupPhaseObserver("BACKEND_MAIN");
        var productMode = args[0] == "--desktop-product";
        // Checked again because Run can be called without the top-level checks; product mode
        // ignores args[1], and the port must lie between 1024 and 65535 inclusive.
        if (args.Length != 3 ||
            !productMode && !Path.IsPathFullyQualified(args[1]) ||
            !int.TryParse(args[2], out var port) || port < 1024 || port > 65535)
        {
            Console.Error.WriteLine("Usage: --desktop-experiment <absolute empty experiment data directory> <loopback port>");
            return 2;
        }

        var experimentDirectory = productMode
            ? desktopEnvironment?.ProgramDataPath
            : Path.GetFullPath(args[1]);
        // Used only when product mode gets no environment, which the top-level call never does.
        experimentDirectory ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Landario", "DravaZoDesktop");
        var machineProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // An experiment must not use the machine-wide ProgramData directory.
        if (!productMode && (
            experimentDirectory.TrimEnd(Path.DirectorySeparatorChar).Equals(machineProgramData.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase) ||
            experimentDirectory.StartsWith(machineProgramData.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) {
            throw new InvalidOperationException("Experiment data must be outside machine ProgramData.");
        }
        Directory.CreateDirectory(experimentDirectory);
        var marker = productMode
            ? Path.Combine(experimentDirectory, "Landario", "SharedSettings", ".desktop-host.lock")
            : Path.Combine(experimentDirectory, ".desktop-experiment");
        // A non-empty experiment directory is accepted only if it already has the marker, which
        // the lock below creates, so a rerun on the same directory passes.
        if (!productMode && !File.Exists(marker) && Directory.EnumerateFileSystemEntries(experimentDirectory).Any())
            throw new InvalidOperationException("Use an empty directory or an existing marked experiment directory.");
        Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
        // The exclusive handle stays open until Run returns, so a second host on the same
        // directory fails when it opens this file.
        using var markerLock = new FileStream(marker, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        // Set the environment before using SharedSettings or connecting to a database.
        var environment = desktopEnvironment ?? new DesktopEnvironmentFunctions
        {
            ProgramDataPath = experimentDirectory,
            LocalApplicationDataPath = productMode
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Landario", "DravaZoDesktop")
                : Path.Combine(experimentDirectory, "LocalAppData"),
            ApplicationDataPath = productMode
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Landario", "DravaZoDesktop")
                : Path.Combine(experimentDirectory, "RoamingAppData")
        };
        // Even a supplied environment has its three paths moved into the experiment directory, so
        // an experiment never uses product paths.
        if (!productMode)
        {
            environment.ProgramDataPath = experimentDirectory;
            environment.LocalApplicationDataPath = Path.Combine(experimentDirectory, "LocalAppData");
            environment.ApplicationDataPath = Path.Combine(experimentDirectory, "RoamingAppData");
        }

        // Product mode with a supplied environment keeps that environment's table root; in every
        // other case the table root is set here.
        if (environment is DesktopEnvironmentFunctions productEnvironmentPaths &&
            (!productMode || desktopEnvironment is null))
        {
            // A product launch without a supplied environment uses the shared machine root for tables.
            productEnvironmentPaths.TableProgramDataPath = productMode
                ? machineProgramData
                : experimentDirectory;
        }
        // The table copy and logging setup below read their paths through EnvironmentFunctions
        // after this call.
        EnvironmentFunctions.SetInstance(environment);

        // A product launch copies the bundled tables into the shared table directory
        // without overwriting files that are already there.
        if (productMode)
        {
            // Bundled tables are taken from a DataTables folder one level above the application's
            // base directory.
            var bundledTables = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "DataTables"));
            var sharedTables = Path.Combine(EnvironmentFunctions.TableProgramDataPath, "Landario", "DataTables");
            if (Directory.Exists(bundledTables))
                foreach (var bundledFile in Directory.EnumerateFiles(bundledTables, "*", SearchOption.AllDirectories))
                {
                    // Keeps the relative layout: a bundled "a/b.txt" goes to "a/b.txt" under the
                    // shared table folder.
                    var sharedFile = Path.Combine(sharedTables, Path.GetRelativePath(bundledTables, bundledFile));
                    Directory.CreateDirectory(Path.GetDirectoryName(sharedFile)!);
                    // Existing shared files are never replaced; any IOException other than a file
                    // already being present still ends startup.
                    try { File.Copy(bundledFile, sharedFile, overwrite: false); }
                    // Another host can reach the same shared path after the check.
                    catch (IOException) when (File.Exists(sharedFile)) { }
                }
        }

        var loggingConfiguration = new LoggingConfiguration();
        // Logs levels Info through Fatal from every logger to Logs/desktop-host.log under local
        // application data, archiving above ArchiveAboveSize bytes and keeping up to five
        // archives.
        loggingConfiguration.AddRule(LogLevel.Info, LogLevel.Fatal, new FileTarget("desktop")
        {
            FileName = Path.Combine(EnvironmentFunctions.Instance.LocalApplicationDataPath, "Logs", "desktop-host.log"),
            KeepFileOpen = false,
            ArchiveAboveSize = 3048576,
            MaxArchiveFiles = 5
        }, "*");
        LogManager.Configuration = loggingConfiguration;
        // By default the host advertises the loopback listen port itself.
        SharedSettings.DesktopHostUrlOverride = $"http://127.0.0.1:{port}";
        var publicOriginText = Environment.GetEnvironmentVariable("SOUP_DESKTOP_PUBLIC_ORIGIN");
        // Clear the startup-only value so later child processes do not inherit it.
        Environment.SetEnvironmentVariable("SOUP_DESKTOP_PUBLIC_ORIGIN", null);
        if (!string.IsNullOrEmpty(publicOriginText))
        {
            if (!Uri.TryCreate(publicOriginText, UriKind.Absolute, out var publicOriginUri) ||
                publicOriginUri.Scheme != Uri.UriSchemeHttp ||
                publicOriginUri.Host != "127.0.0.1" ||
                publicOriginUri.Port < 1024 ||
                publicOriginUri.Port == port ||
                publicOriginUri.AbsolutePath != "/" ||
                publicOriginUri.Query.Length != 0 ||
                publicOriginUri.Fragment.Length != 0 ||
                publicOriginUri.UserInfo.Length != 0)
            {
                throw new InvalidOperationException("Desktop public origin must be a separate loopback HTTP origin.");
            }
            // Read before the override switches to the public origin, so the listen address is
            // taken while the override still names the listen port.
            WorkflowHostService.DesktopListenAddress = SharedSettings.HostUrl;
            SharedSettings.DesktopHostUrlOverride = publicOriginUri.GetLeftPart(UriPartial.Authority);
        }
        // Experiment profiles start out marked as already upgraded.
        if (!productMode)
            SharedSettings.UserSettingsHaveBeenUpgradedForCore = true;
        WorkflowHostService.DesktopStartupPhaseObserver(productMode ? "PRODUCT_PROFILE_READY" : "ISOLATED_PROFILE_READY");
        var startupCapability = Environment.GetEnvironmentVariable("SOUP_DESKTOP_STARTUP_CAPABILITY");
        // This capability belongs to the immediate launch; later child processes must not inherit it.
        Environment.SetEnvironmentVariable("SOUP_DESKTOP_STARTUP_CAPABILITY", null);
        // A startup configuration is tried only when a public origin was supplied; the phase line
        // reports whether one was created.
        if (!string.IsNullOrEmpty(publicOriginText))
        {
            var config = DesktopStartupConfiguration.TryCreate(startupCapability);
            if (config is not null)
                Console.WriteLine($"DESKTOP_STARTUP_CONFIG {config}");
            WorkflowHostService.DesktopStartupPhaseObserver(
                config is null ? "STARTUP_CONFIG_UNAVAILABLE" : "STARTUP_CONFIG_CREATED");
        }

        CertificateValidator.StartValidating();
        WorkflowHostService.DesktopStartupPhaseObserver("CERTIFICATE_VALIDATOR_STARTED");
        var host = new WorkflowHostService();
        // The host starts before the license check, which is given the same capability value read
        // above.
        host.Start();
        // The license check runs in the background while the host is running.
        var licenseReady = DesktopStartupLicenseState.Start(startupCapability);
        try
        {
            Console.WriteLine($"DESKTOP_HOST_STARTED {SharedSettings.HostUrl}/dravazoweb/");
            var line = Console.ReadLine();
            // Lines other than exactly "stop" are ignored; end of input also ends the wait.
            while (line != null && line != "stop")
                line = Console.ReadLine();
        }
        finally
        {
            // Give the license check a bounded time to finish, then stop the host.
            licenseReady.Wait(TimeSpan.FromSeconds(35));
            host.Stop();
            LogManager.Shutdown();
        }
        return 0;
    }
}

/// <summary>
/// Common base for the platform environments and the fallback one, adding a settable table root for
/// shared tables.
/// </summary>
internal class DesktopEnvironmentFunctions : EnvironmentFunctionsWithoutUI, ISharedTableEnvironment
{
    public string TableProgramDataPath { get; set; }
}
}
