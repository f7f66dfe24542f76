/*
 * Linux platform layer for the desktop host. GtkDispatch queues work from any thread and drains it
 * on the GLib main loop through an idle callback; DesktopPlatform.Send reaches the web view this
 * way. HandleArguments prepares the process before any window exists: it checks the native
 * libraries, sets the GDK backend and WebKit compositing variables, and opens the connection
 * dialog for "--connection-settings". WSLg detection decides whether windows get a custom
 * chromeless frame or the native one. GtkDialog wraps the few GTK calls used by the connection
 * dialog and by error and confirmation messages.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Photino.NET;

internal static class GtkDispatch
{
    static readonly ConcurrentQueue<Action> Work = new();
    /// <summary>
    /// Kept in a static field so the delegate handed to GLib stays reachable for as long as the
    /// native side may call it.
    /// </summary>
    static readonly Source Callback = Drain;
    /// <summary>
    /// The flag is 1 while an idle source is registered or about to be, and 0 otherwise. It stops
    /// Post from registering a second source for the same queue.
    /// </summary>
    static int scheduled;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate int Source(nint state);
    [DllImport("libglib-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
    static extern uint g_idle_add_full(int priority, Source callback, nint data, nint destroy);
    internal static void Post(Action action)
    {
        Work.Enqueue(action);
        // Only the caller that flips scheduled from 0 to 1 registers the source. 200 is GLib's
        // default idle priority.
        if (Interlocked.CompareExchange(ref scheduled, 1, 0) == 0)
            g_idle_add_full(200, Callback, 0, 0);
    }

    /// <summary>
    /// Runs one action per main-loop idle iteration. An exception is logged, and the rest of the
    /// queue still runs on later iterations.
    /// </summary>
    static int Drain(nint state)
    {
        if (Work.TryDequeue(out var action))
        {
            try { action(); }
            catch (Exception ex) { Console.Error.WriteLine("Desktop browser dispatch failed: " + ex.Message); }
        }
        if (!Work.IsEmpty)
            return 1;
        // A Post that enqueued after the IsEmpty check above still saw scheduled as 1, so it did
        // not register a source. Clearing the flag and checking again picks that action up instead
        // of leaving it stranded.
        Interlocked.Exchange(ref scheduled, 0);
        if (!Work.IsEmpty && Interlocked.CompareExchange(ref scheduled, 1, 0) == 0)
            g_idle_add_full(200, Callback, 0, 0);
        // Returning 0 removes this idle source.
        return 0;
    }
}

internal static partial class DesktopPlatform
{
    internal static void Send(PhotinoWindow? window, string message)
    {
        // The window is dereferenced only when the action runs on the GTK thread. A null window
        // throws there, and Drain logs it.
        GtkDispatch.Post(() => window!.SendWebMessage(message));
    }
    [LibraryImport("libglib-2.0.so.0", StringMarshalling = StringMarshalling.Utf8)]
    private static partial int g_setenv(string name, string value, int overwrite);

    internal static PhotinoWindow PlaceInitialWindow(this PhotinoWindow window)
    {
        // Decline a stale remembered position; never fall back to another
        // window merely because it happens to overlap this workarea.
        return window.SetMaxSize(32767, 32767).SetUseOsDefaultLocation(true);
    }
    internal static void HoldNextWindow() { }

    internal static bool NativeOpening => true;
    internal static bool PrefersDarkTheme => GtkOpening.PrefersDarkTheme();
    internal static void RevealWindow(PhotinoWindow window) { }

    /// <summary>
    /// True everywhere except under a detected WSLg display, which keeps the native frame.
    /// </summary>
    internal static bool Chromeless => !IsWslgDisplay;

    static bool DetectWslgDisplay()
    {
        // WSL_DISTRO_NAME alone is not trusted: any process can set it,
        // so the WSLg mount must be present as well.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WSL_DISTRO_NAME"))
            || !File.Exists("/mnt/wslg/versions.txt"))
        {
            return false;
        }
        // WSLg normally exposes the X11 GDK backend as display :0. This rejects
        // a desktop login inherited into WSL, where numerically higher displays
        // are common, while still allowing every WSL distribution to share it.
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        // For example, DISPLAY ":1" gives false, while an unset DISPLAY with WAYLAND_DISPLAY set
        // gives true.
        return display is ":0" or ":0.0" or "unix:0" or "unix:0.0"
            || (string.IsNullOrEmpty(display) && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")));
    }

    internal static string IconPath => Path.Combine(AppContext.BaseDirectory, "DravaZo.png");
    internal static string Executable(string folder, string name) => Path.Combine(AppContext.BaseDirectory, folder, name);
    internal static string ConnectionHelp => "Close this window and choose Connection settings from the application's launcher actions, or run DravaZo.Desktop --connection-settings. Apply the change and launch a new window.";

    internal static bool HandleArguments(string[] args)
    {
        // Runs first so that missing libraries are reported before any GTK or glib call below.
        CheckNativeDependencies();
        // The X11 GDK backend is chosen only when the user has not picked a backend and an X
        // display is set.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GDK_BACKEND"))
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
        {
            // The variable is set through glib so that the native environment GTK reads changes,
            // then mirrored into the managed environment. A zero return from g_setenv is treated
            // as failure.
            if (g_setenv("GDK_BACKEND", "x11", 1) == 0)
                throw new InvalidOperationException("Unable to select the Linux display backend.");
            Environment.SetEnvironmentVariable("GDK_BACKEND", "x11");
        }

        // Keep hardware compositing under WSLg or where a GPU render device
        // exists; otherwise WebKit's non-compositing mode is the safe default.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBKIT_DISABLE_COMPOSITING_MODE"))
            && !IsWslgDisplay && !File.Exists("/dev/dxg") && !HasRenderDevice())
        {
            if (g_setenv("WEBKIT_DISABLE_COMPOSITING_MODE", "1", 1) == 0)
                throw new InvalidOperationException("Unable to select the Linux rendering mode.");
            Environment.SetEnvironmentVariable("WEBKIT_DISABLE_COMPOSITING_MODE", "1");
        }

        // Only the exact single argument "--connection-settings" opens the dialog and returns
        // true. Any other argument list returns false, so the caller goes on launching.
        if (args is not ["--connection-settings"]) return false;
        DesktopConnectionDialog.Show();
        return true;
    }

    static void CheckNativeDependencies()
    {
        // Perform a non-destructive preflight load so an incomplete bundle
        // explains itself rather than surfacing as a low-level .NET interop
        // error.
        var missing = new List<string>();
        foreach (var dependency in new[]
        {
            ("libglib-2.0.so.0", "libglib2.0-0t64"),
            ("libgtk-3.so.0", "libgtk-3-0t64"),
            ("libwebkit2gtk-4.1.so.0", "libwebkit2gtk-4.1-0"),
            ("libnotify.so.4", "libnotify4"),
        })
        {
            // A load failure of either kind records the library together with its package name.
            // All four libraries are tried before one combined error is thrown.
            try { NativeLibrary.Load(dependency.Item1); }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
            { missing.Add(dependency.Item1 + " (" + dependency.Item2 + ")"); }
        }
        if (missing.Count > 0)
            throw new InvalidOperationException("DravaZo cannot load these required Linux libraries: " + string.Join(", ", missing)
                + ". A library or one of its dependencies is missing or incompatible. On Ubuntu 24.04 or newer, install the complete DEB with Ubuntu App Center or sudo apt install ./DravaZo-Desktop-Setup.deb so dependencies are installed automatically. Extracting the DEB does not install its dependencies or configure data access.");
    }

    static bool HasRenderDevice()
    {
        // Any inability to inspect the node is conservative and preserves
        // hardware acceleration.
        try { return Directory.Exists("/dev/dri") && Directory.EnumerateFiles("/dev/dri", "renderD*").Any(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// A native frame is assumed for remote windows and whenever the window is not chromeless.
    /// openFile is not used here.
    /// </summary>
    internal static DesktopWindowPlacement Placement(PhotinoWindow window, bool remote = false, Func<string, bool>? openFile = null) =>
        new(window, remote || !Chromeless);

    internal static object? RemoteMenu(PhotinoWindow window) => null;
    internal static void Message(string text, string title = "DravaZo") => GtkDialog.Message(text, title, false);
    internal static bool Confirm(string text, string title) => GtkDialog.Message(text, title, true);

    /// <summary>
    /// Evaluated once at type initialization, so later changes to DISPLAY or the WSL variables do
    /// not change Chromeless.
    /// </summary>
    internal static bool IsWslgDisplay { get; } = DetectWslgDisplay();
}

internal static partial class GtkDialog
{
    private const string Gtk = "libgtk-3.so.0";

    [DllImport(Gtk)] private static extern int gtk_init_check(nint argc, nint argv);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint gtk_dialog_new();
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_window_set_title(nint window, string title);
    [LibraryImport(Gtk)]
    internal static partial void gtk_window_set_default_size(nint window, int width, int height);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint gtk_dialog_add_button(nint dialog, string text, int response);
    [LibraryImport(Gtk)] internal static partial nint gtk_dialog_get_content_area(nint dialog);
    [LibraryImport(Gtk)] internal static partial void gtk_container_set_border_width(nint widget, uint border);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint gtk_radio_button_new_with_label_from_widget(nint group, string text);
    [LibraryImport(Gtk)] internal static partial nint gtk_entry_new();
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_entry_set_text(nint entry, string text);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial void gtk_entry_set_placeholder_text(nint entry, string text);
    [LibraryImport(Gtk)] internal static partial nint gtk_entry_get_text(nint entry);
    [LibraryImport(Gtk)] internal static partial void gtk_toggle_button_set_active(nint button, int active);
    [LibraryImport(Gtk)] internal static partial int gtk_toggle_button_get_active(nint button);
    [LibraryImport(Gtk, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial nint gtk_label_new(string text);
    [LibraryImport(Gtk)] internal static partial void gtk_label_set_line_wrap(nint label, int wrap);
    [LibraryImport(Gtk)] internal static partial void gtk_box_pack_start(nint box, nint widget, int expand, int fill, uint padding);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_show_all(nint widget);
    [LibraryImport(Gtk)] internal static partial int gtk_dialog_run(nint dialog);
    [LibraryImport(Gtk)] internal static partial void gtk_widget_destroy(nint widget);

    internal static void Initialize()
    {
        // A zero result means GTK could not start, for example because no display could be opened.
        if (gtk_init_check(0, 0) == 0)
            throw new InvalidOperationException("A Linux graphical desktop is required. Start DravaZo from a desktop session.");
    }

    /// <summary>
    /// Returns true only when the OK or "Close anyway" button is chosen. Without usable GTK it
    /// writes to standard error and returns false.
    /// </summary>
    internal static bool Message(string text, string title, bool confirm)
    {
        Console.Error.WriteLine(title + ": " + text);
        // Graphical-session launchers can have standard streams closed, so
        // the message is also shown in a dialog when one is available.
        try { if (gtk_init_check(0, 0) == 0) return false; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            Console.Error.WriteLine("The Linux error dialog is unavailable; the startup error is shown above.");
            return false;
        }
        var dialog = gtk_dialog_new();
        try
        {
            gtk_window_set_title(dialog, title);
            gtk_window_set_default_size(dialog, 600, 160);
            var area = gtk_dialog_get_content_area(dialog);
            gtk_container_set_border_width(area, 20);
            var label = gtk_label_new(text);
            gtk_label_set_line_wrap(label, 1);
            gtk_box_pack_start(area, label, 1, 1, 8);
            // A confirmation adds Cancel ahead of the accepting button.
            if (confirm)
                gtk_dialog_add_button(dialog, "Cancel", -6);
            gtk_dialog_add_button(dialog, confirm ? "Close anyway" : "OK", -5);
            gtk_widget_show_all(dialog);
            return gtk_dialog_run(dialog) == -5;
        }
        finally { gtk_widget_destroy(dialog); }
    }
}
