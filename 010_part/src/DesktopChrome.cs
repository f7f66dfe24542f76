/*
 * Bridges a Photino window and its page. The page posts JSON requests tagged with a per-launch
 * capability; Receive checks them and acts on the window, and Send replies in the same
 * "soup-window-v1" envelope. Nothing is sent to the page until it sends "connect". Before then,
 * host state such as API readiness and licence is only recorded, and "connect" replays it. Attach
 * must run first: Receive ignores everything while no window is attached, and Attach also starts
 * the GTK opening animation that later Finish, Shrink or Hide calls end.
 */
using System.Text.Json;
using Photino.NET;

internal sealed class DesktopChrome(string capability, Action<string> log)
{
    string capability = capability;
    Action<string> log = log;
    public Action? OpenConnectionSettings { get; set; }
    PhotinoWindow? window;
    nint nativeWindow;
    GtkOpening? opening;
    /// <summary>
    /// connected becomes true only when the page sends "connect". approved becomes true on
    /// "close-approved" and lets later close attempts go through.
    /// </summary>
    bool connected, approved, apiReady;
    string? license;

    internal void FinishOpening() => opening?.Finish();
    internal void ShrinkOpening() => opening?.Shrink();
    internal void HideOpening(bool unlessConnected = false)
    {
        // With unlessConnected, an opening is left in place once the page has connected.
        if (opening is null || unlessConnected && connected)
            return;
        log("OPENING_FRAMES " + opening.Summary);
        opening.Dispose();
        opening = null;
    }

    internal void Attach(PhotinoWindow attached)
    {
        window = attached;
        var native = GtkWindowChrome.Find(attached.Title);
        if (DesktopPlatform.Chromeless)
            nativeWindow = native;
        log(DesktopPlatform.Chromeless
            ? "LINUX_CUSTOM_CHROME_ATTACHED"
            : "LINUX_WSLG_NATIVE_FRAME");
        // The fade callback tells the page that the opening is fading, and the finished callback
        // removes the opening.
        opening = GtkOpening.Create(native, Program.IsOpeningDark(),
            () => { log("OPENING_FADING"); Send("opening-fading"); },
                        () => HideOpening());
        opening?.Start(OpeningTimings.PourFillSeconds);
    }

    internal bool CancelClose()
    {
        // Returning true cancels the close. A connected page is asked with "request-close" and
        // answers "close-approved", which sets approved so that the repeated Close gets false
        // here.
        if (!connected || approved)
            return false;
        Send("request-close");
        return true;
    }

    internal void PublishState()
    {
        if (connected && window is not null)
            Send(window.Maximized ? "maximized" : "restored");
    }

    internal void SetHostLicenseState(string state)
    {
        license = state;
        if (connected)
            Send("host-license-" + state);
    }

    internal void SetBackendApiReady()
    {
        apiReady = true;
        if (connected)
            Send("api-ready");
    }

    /// <summary>
    /// Acts on the page's {"type":"soup-window-v1","capability":...,"action":...} requests that
    /// carry this launch's capability. "connect" marks the page ready and replays the window,
    /// API and licence state; "minimize", "maximize", "restore" and "close" act on the window;
    /// "close-approved" answers "request-close"; "move" and "resize" (with "edge" 1-8) start a
    /// native drag of the chromeless window; "connection-settings" opens the connection dialog.
    /// </summary>
    internal void Receive(string message)
    {
        if (window is null || !message.StartsWith('{'))
            return;
        string? action;
        var edge = 0;
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.GetProperty("type").GetString() != "soup-window-v1" || root.GetProperty("capability").GetString() != capability)
                return;
            action = root.GetProperty("action").GetString();
            // edge stays 0 when the property is absent. A non-integer value throws, and the
            // message is dropped.
            if (root.TryGetProperty("edge", out var value))
                edge = value.GetInt32();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return;
        }
        switch (action)
        {
            case "connect":
                connected = true;
                PublishState();
                if (apiReady)
                    Send("api-ready");
                if (license is not null)
                    Send("host-license-" + license);
                break;
            case "minimize": window.SetMinimized(true); break;
            case "maximize": window.SetMaximized(true); break;
            case "restore": window.SetMaximized(false); break;
            case "close": window.Close(); break;
            case "close-approved": approved = true; window.Close(); break;
            case "move": GtkWindowChrome.Begin(nativeWindow); break;
            case "resize": GtkWindowChrome.Begin(nativeWindow, edge); break;
            case "connection-settings": OpenConnectionSettings?.Invoke(); break;
        }
    }

    /// <summary>
    /// For example, Send("maximized") in a chromeless window posts
    /// {"type":"soup-window-v1","action":"maximized","nativeControls":false,"platform":"Linux"}.
    /// </summary>
    void Send(string action) =>
        DesktopPlatform.Send(window, JsonSerializer.Serialize(
            new { type = "soup-window-v1", action, nativeControls = !DesktopPlatform.Chromeless, platform = "Linux" }));
}
