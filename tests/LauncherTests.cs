// Tests of the desktop launcher (parts 010 + 007). Its window needs Photino.Native, which cannot load on this
// machine's glibc, so the tests drive what runs without it: the GTK connection dialog under Xvfb (driven with
// xdotool), the session a second launch joins, the remote preflight, and the owner launch up to its window.
extern alias launcher;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using launcher::DravaZo.Desktop.Liquid;
using launcher::DravaZo.Desktop.Shared;
using Xunit;

/// <summary>
/// Exercises the desktop launcher by starting it as a separate dotnet process, or by calling its
/// session, settings and preflight types in-process, with every run pointed at a per-test profile
/// through an environment variable. The GUI steps run on a private Xvfb display, and xdotool finds
/// windows by title and sends them input. The tests share state through the profile's state
/// directory, which holds the lock file, the saved connection settings and the run log. Each Xvfb
/// is killed in a finally block, so a failed assertion does not leave a display server behind.
/// </summary>
public class LauncherTests : IDisposable
{
    static readonly string Launcher = typeof(launcher::Program).Assembly.Location;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root; the "N" format
    /// yields 32 hex digits without dashes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));

    // The launcher keeps its state beside the experiment profile, so every test gets its own; the test process
    // uses the same profile when it plays the owner (the tests of one class run one at a time).
    public LauncherTests() => Environment.SetEnvironmentVariable("SOUP_DESKTOP_TEST_PROFILE", Path.Combine(root, "profile"));

    public void Dispose()
    {
        // The variable is cleared before the folder is deleted, so later in-process code does not
        // resolve a profile that no longer exists.
        Environment.SetEnvironmentVariable("SOUP_DESKTOP_TEST_PROFILE", null);
        if (Directory.Exists(root)) Directory.Delete(root, true);
    }

    /// <summary>
    /// Both output streams are redirected so tests can read them. A null display removes DISPLAY,
    /// which leaves the child without any X server; the joining launch relies on this.
    /// </summary>
    static Process Run(string file, string? display, params string[] args)
    {
        var start = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        if (display != null) start.Environment["DISPLAY"] = display;
        else start.Environment.Remove("DISPLAY");
        return Process.Start(start)!;
    }

    /// <summary>
    /// Uses the host named by DOTNET_HOST_PATH when it is set, otherwise dotnet from PATH. The
    /// launcher assembly is passed as the first argument, ahead of the given args.
    /// </summary>
    static Process RunLauncher(string? display, params string[] args) =>
        Run(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", display, new[] { Launcher }.Concat(args).ToArray());

    /// <summary>
    /// Each call waits up to 30 s for xdotool to exit, then pauses 300 ms so the window can process
    /// the input before the next step.
    /// </summary>
    static void Xdotool(string display, params string[] args)
    {
        using var tool = Run("xdotool", display, args);
        Assert.True(tool.WaitForExit(30000));
        Thread.Sleep(300);
    }

    [Fact]
    public void ConnectionSettingsDialogSavesModeAndAddress()
    {
        // -displayfd 1 makes Xvfb pick a free display and write its number to standard output, and
        // -nolisten tcp keeps it local.
        using var xvfb = Run("Xvfb", null, "-displayfd", "1", "-screen", "0", "1280x1024x24", "-nolisten", "tcp");
        try
        {
            // Blocks until Xvfb reports its display, so an output of "1" becomes ":1".
            var display = ":" + xvfb.StandardOutput.ReadLine();
            using var dialog = RunLauncher(display, "--connection-settings");
            // --sync makes the search wait until a window with that title exists, which covers the
            // launcher's start-up time.
            using var search = Run("xdotool", display, "search", "--sync", "--name", "Desktop connection settings");
            var window = search.StandardOutput.ReadLine();
            // When no window id is printed, the failure message shows the launcher's stderr if it
            // has already exited.
            Assert.False(string.IsNullOrEmpty(window), dialog.HasExited ? dialog.StandardError.ReadToEnd() : "no dialog");
            // Focus starts on "Self-hosted"; Down selects "Connect directly", Tab reaches the address, then Cancel, Apply.
            Xdotool(display, "mousemove", "--window", window!, "300", "100");
            Xdotool(display, "windowfocus", window!);
            Xdotool(display, "key", "Down", "Tab");
            Xdotool(display, "type", "--delay", "20", "http://127.0.0.1:8765/");
            // From the address field, two Tabs pass Cancel and land on Apply, and space activates
            // it.
            Xdotool(display, "key", "Tab", "Tab", "space");
            Assert.True(dialog.WaitForExit(30000));
            Assert.Equal(0, dialog.ExitCode);
            // Load reads back what the dialog wrote, so the check goes through the launcher's own
            // reader: mode "remote" with the typed address unchanged.
            Assert.Equal(new DesktopConnectionSettings("remote", "http://127.0.0.1:8765/"), DesktopConnectionSettings.Load());
        }
        finally { if (!xvfb.HasExited) xvfb.Kill(); }
    }

    [Fact]
    public async Task SessionAnswersTheGreetingAndRejectsAMalformedRequest()
    {
        var capability = new string('A', 64);
        using var session = new DesktopSession(capability);
        // The ready flag and licence given here come back as ApiReady and License in the status
        // line.
        session.Update(true, "editor");
        using (var pipe = await DesktopSession.ConnectAsync())
        {
            var reader = new StreamReader(pipe);
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine("DRAVAZO-DESKTOP-1");
            Assert.Equal($"{{\"Protocol\":1,\"Capability\":\"{capability}\",\"ApiReady\":true,\"License\":\"editor\"}}", await reader.ReadLineAsync());
            // An unknown greeting must make the session close the connection, so the read returns
            // null. WaitAsync throws after 10 s if it stays open.
            writer.WriteLine("DRAVAZO-DESKTOP-2");
            Assert.Null(await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
        }
        session.WaitForLastWindow();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task SecondLaunchJoinsTheOwnersSessionAndReadsItsStatus(bool compatible)
    {
        Directory.CreateDirectory(DesktopConnectionSettings.StateDirectory);
        // CreateNew with FileShare.None makes this test process the lock holder, so the launched
        // launcher finds an owner and joins it. CreateNew also fails if a stale lock exists.
        using var lease = new FileStream(Path.Combine(DesktopConnectionSettings.StateDirectory, "desktop.lock"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // The compatible case uses a 64-character capability like the session test; the other uses
        // a value not of that form.
        using var session = new DesktopSession(compatible ? new string('B', 64) : "not-a-capability");
        session.Update(true, "editor");
        using var joined = RunLauncher(null);
        // Stderr is read to the end before waiting, so the child cannot stall on a full pipe.
        var error = await joined.StandardError.ReadToEndAsync();
        Assert.True(joined.WaitForExit(60000));
        // Both outcomes end with exit code 1: a rejected status, or a window that cannot open.
        Assert.Equal(1, joined.ExitCode);
        if (compatible)
        {
            // The status passed its checks; the launch got as far as its window, which cannot open here.
            Assert.DoesNotContain("incompatible protocol", error);
            Assert.Contains("Native code exception", error);
        }
        else Assert.Contains("The running desktop session uses an incompatible protocol.", error);
        session.WaitForLastWindow();
    }

    [Fact]
    public async Task RemotePreflightReachesTheServersEditor()
    {
        // Binding port 0 lets the OS choose a free port. The listener is then stopped so
        // HttpListener can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://localhost:{port}/");
        server.Start();
        // Answers the first request with 404 and returns its path, so the test can check where the
        // client actually went.
        var request = Task.Run(async () =>
        {
            var context = await server.GetContextAsync();
            var path = context.Request.Url!.AbsolutePath;
            context.Response.StatusCode = 404;
            context.Response.Close();
            return path;
        });
        var editor = new DesktopConnectionSettings("remote", $"http://localhost:{port}/editor/").EditorUri();
        using var http = RemoteEditorPreflight.CreateClient(editor);
        // Any answer counts as reachable, an error status too.
        using var response = await http.GetAsync(new Uri(editor, "api/version"));
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        Assert.Equal("/editor/api/version", await request);
        server.Stop();
        // Once the server has stopped, the same request cannot connect, and the client surfaces
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(new Uri(editor, "api/version")));
        // An address with no scheme is rejected when the editor URI is built.
        Assert.Throws<InvalidOperationException>(() => new DesktopConnectionSettings("remote", "server.example").EditorUri());
    }

    [Fact, System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public void OwnerLaunchTakesTheLockStartsProxyAndBackendAndTearsBothDown()
    {
        // These are the frontend and backend ports asserted below; probing first turns a busy port
        // into a clear failure rather than a start-up timeout.
        foreach (var port in new[] { 42180, 42184 })
        {
            var probe = new TcpListener(IPAddress.Loopback, port);
            try { probe.Start(); }
            catch (SocketException) { Assert.Fail($"Port {port} is in use; the owner launch needs 42180 and 42184 free."); }
            finally { probe.Stop(); }
        }
        // The folder publish.sh lays out, with the children as scripts that run the dlls built beside the tests.
        var built = AppContext.BaseDirectory;
        var app = Path.Combine(root, "app");
        var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
        var files = new[] { "DravaZoDesktop.dll", "DravaZoDesktop.deps.json", "DravaZoDesktop.runtimeconfig.json", "Photino.NET.dll", "DravaZo.png", "runtimes/linux-x64/native/Photino.Native.so" }
            .Concat(Directory.GetFiles(Path.Combine(built, "wwwroot"), "*", SearchOption.AllDirectories).Select(file => Path.GetRelativePath(built, file)));
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, file))!);
            File.Copy(Path.Combine(built, file), Path.Combine(app, file));
        }
        // Each child becomes a shell script that execs dotnet on the built dll and forwards "$@",
        // so its /proc command line ends with the launcher's arguments.
        foreach (var (folder, name) in new[] { ("proxy", "DravaZo.DesktopProxy"), ("backend", "DravaZoDesktopServer") })
        {
            var script = Path.Combine(app, folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(script)!);
            File.WriteAllText(script, $"#!/bin/sh\nexec \"{dotnet}\" \"{Path.Combine(built, name + ".dll")}\" \"$@\"\n");
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var profile = Path.Combine(root, "profile");
        Directory.CreateDirectory(profile);
        var lockPath = Path.Combine(DesktopConnectionSettings.StateDirectory, "desktop.lock");
        // Single throws when no run log exists or when there is more than one, so a test profile
        // must produce exactly one.
        string Log() => File.ReadAllText(Directory.GetFiles(DesktopConnectionSettings.StateDirectory, "run-*.log").Single());
        using var xvfb = Run("Xvfb", null, "-displayfd", "1", "-screen", "0", "1280x1024x24", "-nolisten", "tcp");
        try
        {
            var display = ":" + xvfb.StandardOutput.ReadLine();
            // The child inherits this process's environment, including the test profile variable
            // set in the constructor.
            using var owner = Run(dotnet, display, Path.Combine(app, "DravaZoDesktop.dll"));
            // The window cannot open here (Photino.Native needs glibc 2.38): the launch shows that failure in a GTK
            // message, and the children keep starting until it is dismissed.
            using var search = Run("xdotool", display, "search", "--sync", "--name", "^DravaZo$");
            var dialog = search.StandardOutput.ReadLine();
            Assert.False(string.IsNullOrEmpty(dialog), owner.HasExited ? owner.StandardError.ReadToEnd() : "no message");
            var waited = Stopwatch.StartNew();
            // Polls every 200 ms, re-reading the log, until both start markers appear or 90 s
            // pass; the assertions that follow report which marker is missing.
            while (!(Log().Contains("frontend: PARALLEL_FRONTEND_STARTED ") && Log().Contains("host: DESKTOP_HOST_STARTED ")) && waited.Elapsed < TimeSpan.FromSeconds(90))
                Thread.Sleep(200);
            var log = Log();
            Assert.Contains("frontend: PARALLEL_FRONTEND_STARTED http://127.0.0.1:42180", log);
            Assert.Contains("host: DESKTOP_HOST_STARTED ", log);
            // While the owner holds the lock, opening it with FileShare.None throws IOException.
            Assert.Throws<IOException>(() => new FileStream(lockPath, FileMode.Open, FileAccess.Read, FileShare.None));
            // ToDictionary throws on a repeated key, so each role must log exactly one process
            // line.
            var children = System.Text.RegularExpressions.Regex.Matches(log, @"(FRONTEND|BACKEND)_PROCESS pid=(\d+)").ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
            // /proc cmdline separates arguments with NUL and ends with one. Replacing NUL with
            // spaces gives the trailing space both expected suffixes carry.
            Assert.EndsWith($" {Path.Combine(app, "wwwroot")} 42180 42184 ", File.ReadAllText($"/proc/{children["FRONTEND"]}/cmdline").Replace('\0', ' '));
            Assert.EndsWith($" --desktop-experiment {profile} 42184 ", File.ReadAllText($"/proc/{children["BACKEND"]}/cmdline").Replace('\0', ' '));
            Xdotool(display, "windowfocus", dialog!);
            // Dismissing the message lets the failed launch go on to tear down both children.
            Xdotool(display, "key", "Return");
            Assert.True(owner.WaitForExit(60000));
            Assert.Equal(1, owner.ExitCode);
            log = Log();
            Assert.Contains("BACKEND_EXIT code=0", log);
            Assert.Contains("FRONTEND_EXIT code=0", log);
            // A FORCED_ marker would mean a child had to be made to stop; together with exit code
            // 0, its absence shows both ended on their own.
            Assert.DoesNotContain("FORCED_", log);
            foreach (var pid in children.Values) Assert.DoesNotContain(Process.GetProcesses(), process => process.Id == pid);
            // The owner removes the lock file as part of teardown.
            Assert.False(File.Exists(lockPath));
        }
        finally { if (!xvfb.HasExited) xvfb.Kill(); }
    }
}
