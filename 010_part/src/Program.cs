/*
 * Launches the HL7 editor in one of three ways. If the saved connection settings select remote
 * mode, it opens a server's editor. If the per-state lock file is already held, it joins the
 * running session over DesktopSession's pipe. Otherwise it starts the frontend proxy and the
 * backend as child processes and reads their stdout and stderr for startup markers. It shows a
 * local splash and sends the window to the editor route only once the frontend and the splash
 * report ready. It then tears down both children. Static log and opening-page state is shared by
 * every path.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using DravaZo.Desktop;
using DravaZo.Desktop.Shared;
using Photino.NET;

internal static partial class Program
{
    /// <summary>
    /// Starts when the type initialises, so every log line carries milliseconds since process start
    /// next to its UTC timestamp.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object LogLock = new();
    /// <summary>
    /// Empty until Main picks a run file, and Log writes nothing while it stays empty, so anything
    /// logged before that is dropped.
    /// </summary>
    private static string LogPath = "";
    /// <summary>
    /// Path of a temporary splash file written by LoadOpeningPage, or null; RemoveOpeningPage swaps
    /// it out so that only one caller deletes it.
    /// </summary>
    private static string? openingPage;

    /// <summary>
    /// The native window and WebView run on this thread, and Windows UI components need a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // Declared outside the try so the outer finally can signal, wait for and dispose whatever
        // was created before a failure at any step.
        PhotinoWindow? window = null; Process? host = null, frontend = null; Task? hostDrain = null, hostErrorDrain = null, frontendDrain = null, frontendErrorDrain = null;
        var cancellation = new CancellationTokenSource();
        DesktopWindowPlacement? placement = null;
        DesktopSession? session = null;
        bool ownerWindowClosed = false;
        FileStream? instanceLease = null;
        try
        {
            // Returns before LogPath is set, so nothing from an argument-only launch reaches a log
            // file.
            if (DesktopPlatform.HandleArguments(args)) return 0;
            var root = DesktopConnectionSettings.StateDirectory;
            Directory.CreateDirectory(root);
            // The file name joins a UTC timestamp to the millisecond with the process id, so two
            // launches in the same millisecond still write separate logs.
            LogPath = Path.Combine(root, $"run-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.log");
            Log($"PROCESS_STARTED pid={Environment.ProcessId} processUtc={Process.GetCurrentProcess().StartTime.ToUniversalTime():O}");
            Log($"SHELL_IDENTITY version=desktop-platform-v1 schema=2 module={typeof(Program).Module.ModuleVersionId:N} package={Path.GetFileName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory))}");
            var connection = DesktopConnectionSettings.Load();
            // Remote mode never takes the lock file or probes the local ports, so it can run
            // beside a local session.
            if (connection.Mode == "remote") return RunRemote(connection, args);

            // A second launch may join this private product state. Isolated experiments
            // remain separate.
            try { instanceLease = AcquireInstanceLease(root); }
            catch (InvalidOperationException) { return RunJoined(args); }

            // Preflight ports so one resident product never owns a second copy of
            // the same semantic state.
            foreach (var port in new[] { 42180, 42184 })
            {
                // Binds each fixed loopback port and releases it at once. A SocketException
                // becomes an InvalidOperationException, which the outer catch shows in a message
                // box, returning 1 before any child process starts.
                var probe = new TcpListener(System.Net.IPAddress.Loopback, port);
                try { probe.Start(); }
                catch (SocketException) { throw new InvalidOperationException($"DravaZo desktop port {port} is already in use by another process. Resolve that port conflict and launch again. No existing process was stopped."); }
                finally { probe.Stop(); }
            }

            // RunContinuationsAsynchronously keeps awaiting code off the stream-reading task that
            // calls TrySetResult, so a slow continuation cannot stall log draining.
            var frontendStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // 32 random bytes give 64 uppercase hex characters, the exact form a joined launch
            // checks with its regex. The same value goes to both children and ends every splash
            // message this window accepts.
            var capability = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            session = new(capability);
            // Disposed by the inner finally, whether startup succeeds or throws.
            var startupFiles = new DesktopStartupFiles(args, capability, new Uri("http://127.0.0.1:42180/"));
            try
            {
            var splashReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var apiReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var frontendExecutable = DesktopPlatform.Executable("proxy", "DravaZo.DesktopProxy");
            var frontendStart = new ProcessStartInfo(frontendExecutable)
            { WorkingDirectory = Path.GetDirectoryName(frontendExecutable)!, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The proxy gets the static wwwroot folder, the port it serves on and the backend
            // port, in that order.
            frontendStart.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
            frontendStart.ArgumentList.Add("42180");
            frontendStart.ArgumentList.Add("42184");
            frontendStart.Environment["SOUP_DESKTOP_STARTUP_CAPABILITY"] = capability;
            // Process.Start can return null, which is turned into an exception handled by the
            // outer catch.
            frontend = Process.Start(frontendStart) ?? throw new InvalidOperationException("Could not start the frontend.");
            Log($"FRONTEND_PROCESS pid={frontend.Id} processUtc={frontend.StartTime.ToUniversalTime():O}");
            // Both redirected streams must be read continuously or a child can block on a full
            // pipe. Both are read for the same startup markers.
            frontendDrain = DrainFrontend(frontend.StandardOutput, frontendStarted, apiReady);
            frontendErrorDrain = DrainFrontend(frontend.StandardError, frontendStarted, apiReady);

            var backendExecutable = DesktopPlatform.Executable("backend", "DravaZoDesktopServer");
            // Tries the desktop server executable first and the integration host second. If
            // neither file exists, the FileNotFoundException ends the launch.
            if (!File.Exists(backendExecutable)) backendExecutable = DesktopPlatform.Executable("backend", "DravaZoIntegrationHost");
            if (!File.Exists(backendExecutable)) throw new FileNotFoundException("The packaged backend is missing. Run publish.ps1 first.", backendExecutable);
            var start = new ProcessStartInfo(backendExecutable) { WorkingDirectory = Path.GetDirectoryName(backendExecutable)!, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // When SOUP_DESKTOP_TEST_PROFILE is set, the backend runs as an experiment against the
            // full path of that profile instead of the default product state.
            var testProfile = Environment.GetEnvironmentVariable("SOUP_DESKTOP_TEST_PROFILE");
            start.ArgumentList.Add(string.IsNullOrEmpty(testProfile) ? "--desktop-product" : "--desktop-experiment");
            start.ArgumentList.Add(string.IsNullOrEmpty(testProfile) ? "default" : Path.GetFullPath(testProfile));
            start.ArgumentList.Add("42184");
            start.Environment["SOUP_DESKTOP_STARTUP_CAPABILITY"] = capability;
            start.Environment["SOUP_DESKTOP_PUBLIC_ORIGIN"] = $"http://127.0.0.1:{42180}";
            host = Process.Start(start) ?? throw new InvalidOperationException("Could not start the backend.");
            Log($"BACKEND_PROCESS pid={host.Id} processUtc={host.StartTime.ToUniversalTime():O}");
            // Called right after the backend starts, with the backend's process id, before any
            // backend output is read.
            SignalStop(frontend, $"backend-owned {host.Id}");
            var hostStarted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var initialLicense = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Both backend streams share one started source and one license source. Only the
            // stream labelled "host" forwards startup configuration.
            hostDrain = Drain(host.StandardOutput, "host", hostStarted, initialLicense, frontend);
            hostErrorDrain = Drain(host.StandardError, "host-error", hostStarted, initialLicense, frontend);


            var origin = $"http://127.0.0.1:{42180}";
            DesktopChrome chrome = new(capability, Log) { OpenConnectionSettings = DesktopConnectionDialog.Show };
            // Records the license value in the shared session object and, while this window is
            // still open, pushes it to the window's chrome on the UI thread.
            void PublishLicenseState(string value)
            {
                session.Update(null, value);
                if (!ownerWindowClosed) window.Invoke(() => chrome.SetHostLicenseState(value));
            }
            // One Unix-millisecond start time feeds both the splash and the editor query string,
            // so both measure from the same instant.
            var openingStartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var editorRoute = EditorRoute(openingStartedAt, capability);
            // Must run before the PhotinoWindow is built, because the WebView2 environment
            // variables it sets are read when the browser starts.
            PrepareOpeningWindow();
            window = DesktopPlatform.PlaceInitialWindow(new PhotinoWindow()
                .SetIconFile(DesktopPlatform.IconPath).SetTitle("DravaZo").SetChromeless(DesktopPlatform.Chromeless)
                .SetResizable(true).SetUseOsDefaultLocation(!DesktopPlatform.Chromeless).SetUseOsDefaultSize(false).SetSize(new Size(1280, 850)))
                .SetTemporaryFilesPath(Path.Combine(root, "webview"))
                .RegisterWindowCreatedHandler((sender, e) => {
                    // RevealWindow sits in a finally so the window still becomes visible if
                    // attaching the chrome or the placement throws.
                    try { chrome.Attach((PhotinoWindow)sender!); placement = DesktopPlatform.Placement((PhotinoWindow)sender!, false, path => OpenFinderFile(startupFiles, path)); }
                    finally { DesktopPlatform.RevealWindow((PhotinoWindow)sender!); }
                    Log("NATIVE_WINDOW_CREATED"); })
                .RegisterSizeChangedHandler((_, size) => Log($"WINDOW_SIZE width={size.Width} height={size.Height}"))
                .RegisterMaximizedHandler((_, _) => { Log("WINDOW_MAXIMIZED"); chrome.PublishState(); })
                .RegisterRestoredHandler((_, _) => { Log("WINDOW_RESTORED"); chrome.PublishState(); })
                .RegisterWebMessageReceivedHandler((sender, message) => {
                    // Splash messages count only when they end with this launch's capability, so
                    // the same text without it falls through to the general handlers.
                    if (message == "SPLASH_DOCUMENT_READY:" + capability) { Log("SPLASH_DOCUMENT_READY"); return; }
                    // Completing splashReady is half of the condition that lets the background
                    // task navigate to the editor.
                    if (message == "SPLASH_WEBVIEW_READY:" + capability) { RemoveOpeningPage(); Log("SPLASH_WEBVIEW_READY"); Log("FIRST_CONTENT_PAINTED"); splashReady.TrySetResult(); return; }
                    if (message == "SPLASH_EDITOR_PAINTED:" + capability) { Log("SPLASH_EDITOR_PAINTED"); return; }
                    // Opening messages are consumed first; anything else goes in turn to the
                    // chrome, the startup-file handler and the settings handler.
                    if (ReceiveOpening(chrome, message, capability)) return;
                    chrome.Receive(message); startupFiles.Receive(value => ((PhotinoWindow)sender!).Invoke(() => DesktopPlatform.Send((PhotinoWindow)sender!, value)), message);
                    HandleSettingsMessage(message, capability);
                    if (message is "FIRST_CONTENT_PAINTED" or "EDITOR_DOCUMENT_STARTED" or "EDITOR_SHELL_RENDERED" or "MESSAGE_EDITOR_RENDERED") Log(message);
                });
            // Returning true keeps the window open when the chrome asks to cancel. Otherwise the
            // placement is saved and ownerWindowClosed stops later background UI calls.
            window.RegisterWindowClosingHandler((_, _) => {
                if (chrome.CancelClose()) return true;
                placement?.Save();
                ownerWindowClosed = true;
                return false;
            });
            // Never load a remote page before its native splash has painted.
            // The file URL is local and small; raw string documents are too
            // large for WebView2's accelerator-key parser.
            LoadOpeningPage(window, DesktopPlatform.NativeOpening ? OpeningHandshake(capability) : $$"""
            <!doctype html><html><body>
            <script>window.external.sendMessage('SPLASH_DOCUMENT_READY:{{capability}}');</script>
            <script>{{File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "wwwroot", "js", "desktopSplash.js"))}}</script>
            <script>soupDesktopSplash.show('data:image/png;base64,{{Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "wwwroot", "images", "dravazo-logo.png")))}}', { startedAt: {{openingStartedAt}}, theme: {{System.Text.Json.JsonSerializer.Serialize(ReadOpeningTheme())}}, logoOnly: true });</script>
            <script>soupDesktopSplash.ready().then(()=>requestAnimationFrame(()=>requestAnimationFrame(()=>window.external.sendMessage('SPLASH_WEBVIEW_READY:{{capability}}'))));</script>
            </body></html>
            """);
            // Runs startup in two phases: navigate once the frontend and the splash are ready,
            // then wait for the backend and its API before it reports the editor license state.
            // After that it checks every second that neither child has exited.
            var windowReady = Task.Run(async () => {
                var navigated = false;
                try {
                    // One stopwatch covers both phases, so the 90 seconds is a total budget: a
                    // 30-second first phase leaves 60 seconds for the backend.
                    var timeout = Stopwatch.StartNew();
                    while (true)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        // Awaiting a faulted task rethrows the exception set from a
                        // DESKTOP_STARTUP_ERROR line, whose text becomes the error shown to the
                        // user.
                        if (hostStarted.Task.IsFaulted) await hostStarted.Task;
                        if (host.HasExited || frontend.HasExited) throw new InvalidOperationException("An owned host exited during startup. See " + LogPath);
                        if (timeout.Elapsed > TimeSpan.FromSeconds(90)) throw new TimeoutException("Backend startup timed out.");
                        // A closed window counts as splash-ready, so startup continues without a
                        // window instead of waiting for a message that can no longer arrive.
                        if (frontendStarted.Task.IsCompletedSuccessfully && (splashReady.Task.IsCompletedSuccessfully || ownerWindowClosed)) break;
                        // Wakes as soon as both the frontend and the splash are ready, or after
                        // 100 ms to recheck exits, faults and the timeout.
                        await Task.WhenAny(Task.WhenAll(frontendStarted.Task, splashReady.Task), Task.Delay(100, cancellation.Token));
                    }
                    Log("FRONTEND_READY_FOR_NAVIGATION");
                    Log("EDITOR_NAVIGATION_REQUESTED");
                    // Load must run on the window's thread, hence Invoke; it is skipped once the
                    // owner window has closed.
                    if (!ownerWindowClosed) window.Invoke(() => window.Load($"{origin}{editorRoute}"));
                    navigated = true;
                    // Starts the timed opening fallbacks only after navigation has been requested.
                    HideOpeningLater(window, chrome, () => ownerWindowClosed);
                    // The backend may still be starting after the editor page has loaded; this
                    // loop applies the same exit, fault and timeout checks until
                    // DESKTOP_HOST_STARTED arrives.
                    while (!hostStarted.Task.IsCompletedSuccessfully) {
                        cancellation.Token.ThrowIfCancellationRequested(); if (hostStarted.Task.IsFaulted) await hostStarted.Task;
                        if (host.HasExited || frontend.HasExited) throw new IOException("An owned host exited during startup. See " + LogPath);
                        if (timeout.Elapsed > TimeSpan.FromSeconds(90)) throw new TimeoutException("Backend startup timed out.");
                        await Task.WhenAny(hostStarted.Task, Task.Delay(100, cancellation.Token));
                    }
                    SignalStop(frontend, $"backend-ready {host.Id}");
                    // The proxy has 10 seconds after the backend is ready to print
                    // PARALLEL_API_READY. Otherwise the TimeoutException takes the failure path
                    // below.
                    await apiReady.Task.WaitAsync(TimeSpan.FromSeconds(10), cancellation.Token);
                    session.Update(true, null);
                    if (!ownerWindowClosed) window.Invoke(() => chrome.SetBackendApiReady());
                    PublishLicenseState("editor");
                    Log("EDITOR_LICENSE_AUTHORITY_READY");
                    // Ends only through cancellation from Main, which the filtered catch swallows.
                    // A child exit throws IOException into the failure path instead.
                    while (!cancellation.IsCancellationRequested) { await Task.Delay(1000, cancellation.Token); if (host.HasExited || frontend.HasExited) throw new IOException("An owned host stopped unexpectedly."); }
                } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {}
                catch (Exception error) {
                    // Reports "backend-stopped" only when the backend itself has exited. A
                    // timeout, a frontend exit or a startup error reports "unavailable".
                    var lifecycle = host.HasExited ? "backend-stopped" : "unavailable";
                    session.Update(false, lifecycle);
                    Log("STARTUP_OR_HOST_FAILURE " + error.Message); SignalStop(frontend, "backend-failed");
                    // After navigation the editor page receives the failure state; before it, only
                    // the opening cover is hidden.
                    if (!cancellation.IsCancellationRequested && navigated) PublishLicenseState(lifecycle);
                    else if (!cancellation.IsCancellationRequested && !ownerWindowClosed) window.Invoke(() => chrome.HideOpening(false));
                    // The error text is HTML-encoded before it is placed into the raw page.
                    if (!ownerWindowClosed) window.Invoke(() => window.LoadRawString("<html><body style='font:16px Segoe UI;padding:36px'><h2>DravaZo could not start</h2><p>" + System.Net.WebUtility.HtmlEncode(error.Message) + "</p><p>Close this window and try again.</p></body></html>"));
                }
            });
            Log("NATIVE_MESSAGE_LOOP_BEGIN");
            // Blocks the main thread in the native message loop until this window closes.
            window.WaitForClose();
            ownerWindowClosed = true;
            Log("WINDOW_CLOSED");
            // Primary-lane ownership leaves with the last simultaneously open
            // window. Until then every window shares and may close the receivers.
            session.WaitForLastWindow();
            // Cancelled only after the last window leaves, so the monitoring task keeps checking
            // the children while joined windows remain.
            cancellation.Cancel();
            return 0;
            }
            finally { startupFiles?.Dispose(); }
        }
        catch (Exception error)
        {
            // Any startup exception ends here as a message box and exit code 1. The finally below
            // still stops whichever children had started.
            Log("FAILURE " + error.Message);
            DesktopPlatform.Message(error.Message, "DravaZo");
            return 1;
        }
        finally
        {
            // Always give the native process a chance to release its writable
            // data files before returning control to the operating system.
            cancellation.Cancel();
            // Cancels the background task first, then signals both children before waiting on
            // them, so each can begin shutting down while the other is awaited.
            SignalStop(frontend, "backend-failed");
            SignalStop(host, "stop");
            SignalStop(frontend, "stop");
            // The backend gets 40 seconds to exit and the frontend 10; either one still running is
            // killed with its whole process tree.
            FinishOwnedProcess(host, "BACKEND", 40000);
            FinishOwnedProcess(frontend, "FRONTEND", 10000);
            // OfType drops the drain tasks that were never started. Each drain ends when its
            // child's stream closes, with at most 3 seconds of waiting.
            try { Task.WaitAll(new[] { hostDrain, hostErrorDrain, frontendDrain, frontendErrorDrain }.OfType<Task>().ToArray(), 3000); }
            catch (AggregateException e) { Log("DRAIN_FAILURE " + e.GetBaseException().Message); }
            // Disposing the lease closes the lock file handle; RemoveOpeningPage deletes a
            // temporary splash that was never cleared.
            var leasePath = instanceLease?.Name; instanceLease?.Dispose(); if (leasePath is not null) TryDelete(leasePath); session?.Dispose(); RemoveOpeningPage();
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Produces "/dravazoweb/?desktop=1&amp;parallel=1&amp;opening=&lt;ms&gt;", adds
    /// "&amp;card=native" when the platform draws its own opening, and ends with
    /// "#soup-window=&lt;capability&gt;". Browsers keep the fragment out of HTTP requests.
    /// </summary>
    static string EditorRoute(long openingStartedAt, string capability) => $"/dravazoweb/?desktop=1&parallel=1&opening={openingStartedAt}{(DesktopPlatform.NativeOpening ? "&card=native" : "")}#soup-window={capability}";
    /// <summary>
    /// Returns true when it has consumed one of the three editor opening messages, so the caller
    /// stops dispatching that message.
    /// </summary>
    static bool ReceiveOpening(DesktopChrome chrome, string message, string capability)
    {
        if (message == "SPLASH_EDITOR_READY:" + capability) { Log("SPLASH_EDITOR_READY"); OpeningTimings.Record(OpeningTimings.SinceStartMilliseconds); chrome.FinishOpening(); return true; }
        if (message == "SPLASH_EDITOR_PANELS:" + capability) { Log("SPLASH_EDITOR_PANELS"); chrome.ShrinkOpening(); return true; }
        if (message == "SPLASH_EDITOR_DONE:" + capability) { chrome.HideOpening(false); return true; }
        return false;
    }
    /// <summary>
    /// Used when the platform draws its own opening: the page reports itself loaded, then reports
    /// ready after a single animation frame.
    /// </summary>
    static string OpeningHandshake(string capability) => $"<!doctype html><html><body><script>window.external.sendMessage('SPLASH_DOCUMENT_READY:{capability}');" +
    $"requestAnimationFrame(()=>window.external.sendMessage('SPLASH_WEBVIEW_READY:{capability}'));</script></body></html>";

    static void LoadOpeningPage(PhotinoWindow window, string html)
    {
        // Off Windows, or for pages under 16000 characters, the HTML is loaded directly; only
        // large pages on Windows are written to a file.
        if (!OperatingSystem.IsWindows() || html.Length < 16000) { window.LoadRawString(html); return; }
        var root = DesktopConnectionSettings.StateDirectory;
        Directory.CreateDirectory(root);
        // Removes opening pages left by other runs once they are more than ten minutes old,
        // ignoring files it cannot delete.
        foreach (var stale in Directory.EnumerateFiles(root, "opening-*.html")) if (File.GetLastWriteTimeUtc(stale) < DateTime.UtcNow.AddMinutes(-10)) TryDelete(stale);
        var page = Path.Combine(root, $"opening-{Environment.ProcessId}.html");
        File.WriteAllText(page, html);
        // Named by process id and recorded so RemoveOpeningPage can delete it when the splash
        // reports ready or the process ends.
        openingPage = page; window.Load(new Uri(page));
    }

    static void RemoveOpeningPage()
    {
        // The atomic swap means that when several callers race, exactly one receives the path and
        // deletes the file.
        var path = Interlocked.Exchange(ref openingPage, null);
        if (path is not null) TryDelete(path);
    }
    static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    static void PrepareOpeningWindow()
    {
        DesktopPlatform.HoldNextWindow();
        if (!OperatingSystem.IsWindows()) return;
        // Chooses one of two background colour values from the opening theme, so the WebView's
        // first paint matches the splash.
        Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", IsOpeningDark() ? "FF070C11" : "FFCBD8E5");
        var args = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") ?? "";
        // Adds the colour-profile flag only when the variable lacks one, keeping any browser
        // arguments already set.
        if (!args.Contains("--force-color-profile", StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", (args + " --force-color-profile=srgb").Trim());
    }
    /// <summary>Matches the React theme before its stylesheet can resolve
    /// System. The product behaves exactly as configured.</summary>
    internal static bool IsOpeningDark() => ReadOpeningTheme() is var theme && (theme == "Dark" || (theme == "System" && DesktopPlatform.PrefersDarkTheme));

    /// <summary>
    /// Schedules two one-shot checks that cannot be cancelled: HideOpening(true) after 15 seconds
    /// and HideOpening(false) after 90. Each is skipped when closed() reports the window gone.
    /// </summary>
    static void HideOpeningLater(PhotinoWindow window, DesktopChrome chrome, Func<bool> closed)
    {
        foreach (var (seconds, unlessConnected) in new[] { (15, true), (90, false) })
            Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => {
                if (closed()) return;
                // The InvalidOperationException is ignored because the window may already be torn
                // down when the delay ends.
                try { window.Invoke(() => chrome.HideOpening(unlessConnected)); } catch (InvalidOperationException) { }
            }, TaskScheduler.Default);
    }

    /// <summary>
    /// Opens an extra window on a session owned by another launch. It starts no processes and
    /// relies on the owner's backend and frontend.
    /// </summary>
    static int RunJoined(string[] args)
    {
        // The pipe is created and awaited synchronously, because the whole method runs on the main
        // thread.
        using var pipe = DesktopSession.ConnectAsync().GetAwaiter().GetResult();
        using var reader = new StreamReader(pipe, leaveOpen: true);
        // Opened with leaveOpen and AutoFlush so each request line is sent at once; the writer and
        // pipe are disposed explicitly after the window closes.
        var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        DesktopSession.Status Initial()
        {
            // Each status request is one greeting line answered by one JSON line. No reply within
            // 10 seconds throws TimeoutException, and a closed stream throws IOException.
            writer.WriteLine("DRAVAZO-DESKTOP-1");
            var m = System.Text.Json.JsonSerializer.Deserialize<DesktopSession.Status>(
                reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult()
                ?? throw new IOException("The desktop host stopped. Relaunch to retry your files."));
            // Accepts only protocol 1 with a capability of exactly 64 uppercase hex characters,
            // the form the owning launch generates.
            if (m?.Protocol != 1 || !System.Text.RegularExpressions.Regex.IsMatch(m.Capability, "^[A-F0-9]{64}$"))
                throw new IOException("The running desktop session uses an incompatible protocol. Close its windows before launching this version.");
            return m;
        }
        var initial = Initial(); DesktopChrome? chrome = null; DesktopWindowPlacement? placement = null;
        var files = new DesktopStartupFiles(args, initial.Capability, new Uri("http://127.0.0.1:42180/"));
        try
        {
        using var stop = new CancellationTokenSource();
        // openingStartedAt stamps the editor route; navigated makes the first SPLASH_WEBVIEW_READY
        // the only one that triggers navigation.
        bool navigated = false; long openingStartedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
PhotinoWindow? window = null;
        var viewReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        chrome = new(initial.Capability, Log) { OpenConnectionSettings = DesktopConnectionDialog.Show };
        PrepareOpeningWindow();
        window = DesktopPlatform.PlaceInitialWindow(new PhotinoWindow()
            .SetTitle("DravaZo").SetChromeless(DesktopPlatform.Chromeless).SetResizable(true).SetIconFile(DesktopPlatform.IconPath)
            .SetUseOsDefaultLocation(!DesktopPlatform.Chromeless).SetUseOsDefaultSize(false).SetSize(new Size(1280, 850)))
            .SetTemporaryFilesPath(Path.Combine(DesktopConnectionSettings.StateDirectory, "webview"))
            .RegisterWindowCreatedHandler((sender, _) => {
                try { chrome.Attach((PhotinoWindow)sender!); placement = DesktopPlatform.Placement((PhotinoWindow)sender!, false, path => OpenFinderFile(files, path)); }
                finally { DesktopPlatform.RevealWindow((PhotinoWindow)sender!); }})
            .RegisterWebMessageReceivedHandler((sender, message) => {
                var view = (PhotinoWindow)sender!;
                // The owner's backend is already running, so this window goes straight to the
                // editor once its splash is ready, instead of waiting on process markers.
                if (!navigated && message == "SPLASH_WEBVIEW_READY:" + initial.Capability)
                {
                    navigated = true;
                    RemoveOpeningPage();
                    // This window uses the owner's capability, so the chrome and the editor route
                    // match the owning session.
                    view.Load($"http://127.0.0.1:42180{EditorRoute(openingStartedAt, initial.Capability)}");
                    HideOpeningLater(view, chrome,
                        () => stop.IsCancellationRequested);
                    viewReady.TrySetResult(); return;
                }
                if (message == "SPLASH_EDITOR_PAINTED:" + initial.Capability) return;
                if (ReceiveOpening(chrome, message, initial.Capability)) return;
                chrome.Receive(message); files.Receive(value => view.Invoke(() => DesktopPlatform.Send(view, value)), message);
                HandleSettingsMessage(message, initial.Capability);
            });
        // Cancelling stop ends status polling and suppresses the opening fallbacks for this
        // window.
        window.RegisterWindowClosingHandler((_, _) => {
            if (chrome.CancelClose()) return true;
            placement?.Save();
            stop.Cancel();
            return false;
        });
        // Uses BuildSplash, whose page never sends SPLASH_DOCUMENT_READY; the message handler here
        // does not look for it.
        LoadOpeningPage(window, DesktopPlatform.NativeOpening
            ? OpeningHandshake(initial.Capability)
            : BuildSplash(initial.Capability, openingStartedAt));
        // Polls the owning session every 250 ms and pushes the API-ready flag and the license
        // value to this window's chrome. An IOException, ObjectDisposedException or
        // TimeoutException marks the license "unavailable" unless the window is already closing.
        _ = Task.Run(async () =>
        {
            DesktopSession.Status previous = initial;
            try { await viewReady.Task.WaitAsync(stop.Token);
            while (!stop.IsCancellationRequested) {
                // The status is applied before the delay, so the values read at connection time
                // show immediately once the view is ready.
                if (previous.ApiReady) window.Invoke(() => chrome.SetBackendApiReady());
                if (previous.License != null) window.Invoke(() => chrome.SetHostLicenseState(previous.License));
                await Task.Delay(250, stop.Token);
                // Reuses Initial, so each poll sends the greeting again and rechecks the protocol
                // and capability.
                previous = Initial();
            } }
            catch (IOException) { Log("SHARED_HOST_UNAVAILABLE"); if (!stop.IsCancellationRequested) window.Invoke(() => chrome.SetHostLicenseState("unavailable")); } catch (ObjectDisposedException) { Log("SHARED_HOST_UNAVAILABLE"); if (!stop.IsCancellationRequested) window.Invoke(() => chrome.SetHostLicenseState("unavailable")); } catch (TimeoutException) { Log("SHARED_HOST_UNAVAILABLE"); if (!stop.IsCancellationRequested) window.Invoke(() => chrome.SetHostLicenseState("unavailable")); } catch (OperationCanceledException) {}
        });
        window.WaitForClose();
        RemoveOpeningPage();
        stop.Cancel();
        // Closes the pipe right after the window closes.
        writer.Dispose(); pipe.Dispose();
        return 0;
        }
        finally { files?.Dispose(); }
    }

    /// <summary>
    /// Builds the full splash page with the script and the logo inlined as a base64 data URL. It
    /// reports ready after two animation frames, so at least one frame has been painted.
    /// </summary>
    static string BuildSplash(string capability, long? openingStartedAt = null)
    {
        // Without a start time the splash measures from the moment the page is built.
        var startedAt = openingStartedAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var script = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "wwwroot", "js", "desktopSplash.js"));
        var logo = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "wwwroot", "images", "dravazo-logo.png")));
        return $$"""
        <!doctype html><html><body><script>{{script}}</script><script>soupDesktopSplash.show('data:image/png;base64,{{logo}}', { startedAt: {{startedAt}}, theme: {{System.Text.Json.JsonSerializer.Serialize(ReadOpeningTheme())}}, logoOnly: true });
        soupDesktopSplash.ready().then(()=>requestAnimationFrame(()=>requestAnimationFrame(()=>window.external.sendMessage('SPLASH_WEBVIEW_READY:{{capability}}'))));</script></body></html>
        """;
    }
    /// <summary>
    /// A path the startup-file handler accepts opens in this window; any other path launches a new
    /// copy of this executable with the path as its only argument, and the return value reports
    /// whether that copy started.
    /// </summary>
    static bool OpenFinderFile(DesktopStartupFiles files, string path)
    {
        // Finder provides paths of files it has already accepted. Let the
        // product decide suitability instead of shell-parsing a dropped plist.
        if (files.TryAdd(path)) return true;
        return Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { WorkingDirectory = AppContext.BaseDirectory, UseShellExecute = false, ArgumentList = { path } }) != null;
    }

    /// <summary>
    /// Opens a server's editor without starting local processes, and gives the remote page no
    /// capability and no access to local files.
    /// </summary>
    static int RunRemote(DesktopConnectionSettings connection, string[] args)
    {
        Uri editor;
        // Invalid connection settings show the error, open the connection dialog and return 1
        // without creating a window.
        try { editor = connection.EditorUri(); }
        catch (InvalidOperationException e)
        { DesktopPlatform.Message(e.Message, "DravaZo"); DesktopConnectionDialog.Show(); return 1; }
        // The server's WebView2 cannot read the Mac's local Finder files. Use
        // the editor's own Open command or drag a resource from this machine.
        if (args.Length != 0) DesktopPlatform.Message("Launch files cannot be transferred to a remote server by this shell. Use Open or drop the files into the server editor. No launch files were opened.", "Remote editor");
        object? menu = null; // Native callback targets must remain reachable until close.
        DesktopWindowPlacement? placement = null;
        // A fresh token known only to the local splash page, so only that page can report the
        // splash ready once remote content has loaded.
        var handshake = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var splashReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The state of the close handshake: the nonce now awaiting a reply, whether the page said
        // it supports the handshake, and whether closing has been approved.
        string? closeRequest = null; bool closeSupported = false, closeApproved = false;
        using var stop = new CancellationTokenSource();
        PrepareOpeningWindow();
        var window = new PhotinoWindow().SetTitle("DravaZo — " + editor.Host)
            .SetResizable(true).SetIconFile(DesktopPlatform.IconPath)
            .SetUseOsDefaultLocation(true).SetUseOsDefaultSize(false).SetSize(new Size(1280, 850))
            .SetTemporaryFilesPath(Path.Combine(DesktopConnectionSettings.StateDirectory, "remote-webview"))
            .RegisterWindowCreatedHandler((sender, _) => {
                try { menu = DesktopPlatform.RemoteMenu((PhotinoWindow)sender!); placement = DesktopPlatform.Placement((PhotinoWindow)sender!, true, file => { DesktopPlatform.Message("Use Open or drop the file into the server editor. Finder files cannot be sent to a remote server by this shell.", "Remote editor"); return false; }); }
                finally { DesktopPlatform.RevealWindow((PhotinoWindow)sender!); }
                Log("REMOTE_NATIVE_WINDOW_CREATED"); })
            .RegisterWebMessageReceivedHandler((sender, message) => {
                // Remote origins are never allowed to gain desktop privileges.
                // The shell may navigate them, but its native menu commands stay
                // local to this trusted document.
                if (message == "SPLASH_WEBVIEW_READY:" + handshake)
                {
                    RemoveOpeningPage();
                    Log("REMOTE_SPLASH_WEBVIEW_READY"); splashReady.TrySetResult(); return;
                }
                // Messages are ignored when no close request is pending or when longer than 512
                // characters, before any JSON parsing.
                if (closeRequest is null || message.Length > 512) return;
                // Accept only the exact response, matching message shape, and
                // current request for this native close. Remote scripts cannot
                // close the desktop window merely by reaching the boundary.
                try { using var document = System.Text.Json.JsonDocument.Parse(message); var root = document.RootElement;
                    // The reply must use the soup-close-v1 channel and repeat the pending nonce; a
                    // stale or foreign nonce is dropped.
                    if (root.GetProperty("channel").GetString() != "soup-close-v1" || root.GetProperty("nonce").GetString() != closeRequest) return;
                    var action = root.GetProperty("action").GetString();
                    // "supported" stops the 3-second fallback prompt, "cancelled" clears the
                    // request so the next close starts a new one, and "approved" closes again,
                    // which this time passes the closing handler.
                    if (action == "supported") closeSupported = true;
                    else if (action == "cancelled") closeRequest = null;
                    else if (action == "approved") { closeApproved = true; ((PhotinoWindow)sender!).Close(); }
                } catch (Exception e) when (e is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException) { }
            });
        window.RegisterWindowClosingHandler((_, _) =>
        {
            // Do not trust Destroy to wait for WebView2 API teardown. A bounded
            // visual confirmation guards unsaved browser state without leaving
            // the application holding the Running process after its window is gone.
            if (closeApproved) { placement?.Save(); stop.Cancel(); return false; }
            // While a request is pending, further close attempts are held until the page answers
            // or the fallback prompt runs.
            if (closeRequest is not null) return true;
            // Each close attempt gets its own 64-character nonce, so a reply to an older request
            // cannot approve this one.
            var request = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            closeRequest = request; closeSupported = false;
            DesktopPlatform.Send(window, System.Text.Json.JsonSerializer.Serialize(new { channel = "soup-close-v1", action = "request", nonce = request }));
            // After 3 seconds, if this same request is still pending and the page never claimed
            // support, the request is cleared and the user decides whether to close anyway.
            _ = Task.Run(async () => {
                await Task.Delay(3000);
                if (stop.IsCancellationRequested) return;
                window.Invoke(() => {
                    if (closeRequest != request || closeSupported) return;
                    closeRequest = null;
                    if (DesktopPlatform.Confirm("This server page does not support confirmed receiver cleanup, or is still loading. Cancel to save your changes and stop this window's receivers manually. Close anyway?", "Close DravaZo")) { closeApproved = true; window.Close(); }
                });
            });
            return true;
        });
        // Use the normal trusted file opener so React does not mistake a
        // backend outage for an unknown application URL.
        LoadOpeningPage(window, BuildSplash(handshake));
        _ = Task.Run(async () =>
        {
            // The splash gets five seconds to report ready; a timeout is only logged, and loading
            // continues.
            try { await splashReady.Task.WaitAsync(TimeSpan.FromSeconds(5), stop.Token); } catch (TimeoutException) { Log("REMOTE_SPLASH_TIMEOUT"); }
            try
            {
                using var http = new System.Net.Http.HttpClient() { Timeout = TimeSpan.FromSeconds(3) };
                // Any HTTP response, including an error status, counts as reachable; only a
                // connection failure or the 3-second timeout shows the error page. An editor URI
                // ending in a slash gets "api/version" appended to its path; without the slash the
                // last path segment is replaced.
                await http.GetAsync(new Uri(editor, "api/version"), stop.Token);
                window.Invoke(() => { Log("REMOTE_EDITOR_NAVIGATION_REQUESTED"); window.Load(editor); });
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            { window.Invoke(() => window.LoadRawString($"<html><body style='font:16px Segoe UI;padding:36px'><h2>Unable to open the server editor</h2><p>{System.Net.WebUtility.HtmlEncode(e.Message)}</p><p>{System.Net.WebUtility.HtmlEncode(DesktopPlatform.ConnectionHelp)}</p></body></html>")); }
        });
        window.WaitForClose();
        RemoveOpeningPage();
        stop.Cancel();
        GC.KeepAlive(menu);
        return 0;
    }

    /// <summary>
    /// A null process is ignored. Otherwise waits up to timeout milliseconds, kills the whole
    /// process tree when that runs out, waits for the exit, logs the exit code and always disposes
    /// the process.
    /// </summary>
    static void FinishOwnedProcess(Process? process, string name, int timeout)
    {
        if (process == null) return;
        try {
            if (!process.WaitForExit(timeout)) { Log($"FORCED_{name}_CLEANUP"); process.Kill(entireProcessTree: true); process.WaitForExit(); }
            Log($"{name}_EXIT code={process.ExitCode}");
        } finally { process.Dispose(); }
    }

    /// <summary>
    /// Reads lines until the stream ends. TrySetResult makes repeated markers harmless, and every
    /// line is logged with a "frontend: " prefix.
    /// </summary>
    static async Task DrainFrontend(StreamReader reader, TaskCompletionSource started, TaskCompletionSource apiReady)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            if (line.StartsWith("PARALLEL_FRONTEND_STARTED ", StringComparison.Ordinal)) started.TrySetResult();
            if (line.StartsWith("PARALLEL_API_READY ", StringComparison.Ordinal)) apiReady.TrySetResult();
            Log("frontend: " + line);
        }
    }
    /// <summary>
    /// Turns backend output into startup signals: an error line faults the started source, a
    /// DESKTOP_HOST_STARTED line completes it, and validation outcomes set the first license value
    /// only.
    /// </summary>
    static async Task Drain(StreamReader reader, string source, TaskCompletionSource started, TaskCompletionSource<string> initialLicense, Process frontend)
    {
        while (await reader.ReadLineAsync() is { } line)
        {
            // The prefix "DESKTOP_STARTUP_ERROR " is 22 characters, so line[22..] is the error
            // text alone.
            if (line.StartsWith("DESKTOP_STARTUP_ERROR ", StringComparison.Ordinal)) started.TrySetException(new InvalidOperationException(line[22..]));
            // The prefix is 23 characters, so line[23..] is the payload. A whole line of at most
            // 32792 characters allows a payload of up to 32769.
            if (line.StartsWith("DESKTOP_STARTUP_CONFIG ", StringComparison.Ordinal))
            {
                // Keep the blocking value in one owned stdin line. The envelope is
                // authenticated by the frontend against the per-launch capability.
                if (source == "host" && line.Length <= 32 * 1024 + 24) SignalStop(frontend, "startup-config " + line[23..]);
                // Startup configuration lines skip the general log line below, so their payload
                // never reaches the log file.
                Log("STARTUP_CONFIG_FORWARDED");
                continue;
            }
            // Every document validation outcome except PENDING passes "configuration-revoked" to
            // SignalStop.
            if (line.StartsWith("DESKTOP_PHASE DOCUMENT_VALIDATION_", StringComparison.Ordinal) && !line.StartsWith("DESKTOP_PHASE DOCUMENT_VALIDATION_PENDING ", StringComparison.Ordinal))
                SignalStop(frontend, "configuration-revoked");
            // Only this marker completes the started source that the startup task waits for before
            // the backend-ready step.
            if (line.StartsWith("DESKTOP_HOST_STARTED ", StringComparison.Ordinal)) started.TrySetResult();
            // Exact product outcomes. A malformed or in-use configuration must
            // neither expose the normal source window nor open a hidden-lane
            // environment elsewhere. A transport failure remains retryable.
            if (line.StartsWith("DESKTOP_PHASE DOCUMENT_VALIDATION_VALID ", StringComparison.Ordinal)) initialLicense.TrySetResult("valid");
            else if (line.StartsWith("DESKTOP_PHASE DOCUMENT_VALIDATION_INVALID ", StringComparison.Ordinal)) initialLicense.TrySetResult("required");
            else if (line.StartsWith("DESKTOP_PHASE DOCUMENT_VALIDATION_FAILED ", StringComparison.Ordinal)) initialLicense.TrySetResult("unavailable");
            Log($"{source}: {line}");
        }
    }

    // The lease is per state root. Products and experiments never compete with
    // one another, while a repeated copy in one state is rejected once before
    // any fixed receiver port can produce a confusing secondary failure.
    static FileStream AcquireInstanceLease(string root)
    {
        // CreateNew with FileShare.None fails when the file exists. The stream stays open for the
        // whole launch and is disposed at the end of Main.
        var path = Path.Combine(root, "desktop.lock");
        try { return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
        catch (IOException)
        {
            // A lock file last written more than a minute ago and no longer held open is deleted,
            // and creation is tried once more. If that also fails, InvalidOperationException sends
            // Main to RunJoined.
            try { if (DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromMinutes(1)) { using (new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None)) { } File.Delete(path); } } catch (IOException) { }
            try { return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
            catch (IOException e) { throw new InvalidOperationException("Another copy of DravaZo is already using this state. Use the existing window or open another folder.", e); }
        }
    }

    static void Log(string message)
    {
        // The lock serialises appends from the drain tasks, the UI thread and background tasks, so
        // lines from different threads never interleave.
        if (LogPath.Length == 0) return; lock (LogLock) File.AppendAllText(LogPath, $"{DateTime.UtcNow:O} {Clock.Elapsed.TotalMilliseconds:F1}ms {message}{Environment.NewLine}");
    }
}
