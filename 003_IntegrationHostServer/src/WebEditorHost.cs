/*
 * Marks this process as the back end of the web-hosted editor, which serves several users. The
 * web editor's start (not part of the desktop back end) sets it; beside DesktopEditorHost it keeps
 * the multi-user rules on.
 */
namespace IntegrationHost.Server;

public static class WebEditorHost
{
    public static bool IsEnabled { get; set; }
}
