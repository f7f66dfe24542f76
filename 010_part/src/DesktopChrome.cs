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
    bool connected, approved, apiReady;
    string? license;

    internal void FinishOpening() => opening?.Finish();
    internal void ShrinkOpening() => opening?.Shrink();
    internal void HideOpening(bool unlessConnected = false)
    {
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
        opening = GtkOpening.Create(native, Program.IsOpeningDark(),
            () => { log("OPENING_FADING"); Send("opening-fading"); },
                        () => HideOpening());
        opening?.Start(OpeningTimings.PourFillSeconds);
    }

    internal bool CancelClose()
    {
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

    void Send(string action) =>
        DesktopPlatform.Send(window, JsonSerializer.Serialize(
            new { type = "soup-window-v1", action, nativeControls = !DesktopPlatform.Chromeless, platform = "Linux" }));
}
