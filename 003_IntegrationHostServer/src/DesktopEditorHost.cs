/*
 * Marks this process as the desktop editor's back end. The desktop start enables it first thing;
 * the security code reads it to apply the desktop editor's single-user rules.
 */
namespace IntegrationHost.Server;

public static class DesktopEditorHost
{
    public static bool IsEnabled { get; private set; }

    public static void Enable() => IsEnabled = true;
}
