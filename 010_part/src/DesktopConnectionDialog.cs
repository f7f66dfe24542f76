/*
 * Shows a modal GTK dialog for choosing between a self-hosted and a remote server connection,
 * prefilled from the saved settings. Apply builds new settings, checks the editor address in
 * remote mode, and saves. Any exception there is shown in a message and the dialog runs again.
 * Cancel, or closing the dialog, leaves without saving.
 */
using System.Runtime.InteropServices;

internal static class DesktopConnectionDialog
{
    internal static void Show()
    {
        GtkDialog.Initialize();
        var settings = DesktopConnectionSettings.Load();
        var dialog = GtkDialog.gtk_dialog_new();
        try
        {
            GtkDialog.gtk_window_set_title(dialog, "Desktop connection settings");
            GtkDialog.gtk_window_set_default_size(dialog, 620, 240);
            GtkDialog.gtk_dialog_add_button(dialog, "Cancel", -6);
            GtkDialog.gtk_dialog_add_button(dialog, "Apply", -5);
            var area = GtkDialog.gtk_dialog_get_content_area(dialog);
            GtkDialog.gtk_container_set_border_width(area, 20);
            var local = GtkDialog.gtk_radio_button_new_with_label_from_widget(IntPtr.Zero, "Self-hosted on this computer");
            // Passing local puts remote in the same radio group, so only one mode is active at a
            // time.
            var remote = GtkDialog.gtk_radio_button_new_with_label_from_widget(local, "Connect directly to an Integration Soup server");
            var server = GtkDialog.gtk_entry_new();
            GtkDialog.gtk_entry_set_text(server, settings.Server);
            GtkDialog.gtk_entry_set_placeholder_text(server, "https://server.example");
            GtkDialog.gtk_toggle_button_set_active(settings.Mode == "remote" ? remote : local, 1);
            foreach (var widget in new[] { local, remote, server, GtkDialog.gtk_label_new("Applies to newly launched windows. Existing windows stay open.") })
                GtkDialog.gtk_box_pack_start(area, widget, 0, 0, 8);
            GtkDialog.gtk_widget_show_all(dialog);
            // The loop continues only while Apply is chosen; any other response ends the dialog
            // without saving.
            while (GtkDialog.gtk_dialog_run(dialog) == -5)
            {
                try
                {
                    // If the entry text is missing, the server becomes an empty string.
                    var updated = new DesktopConnectionSettings(
                        GtkDialog.gtk_toggle_button_get_active(remote) != 0 ? "remote" : "local",
                        Marshal.PtrToStringUTF8(GtkDialog.gtk_entry_get_text(server))?.Trim() ?? "");
                    if (updated.Mode == "remote")
                        updated.EditorUri();
                    updated.Save();
                    return;
                }
                catch (Exception ex) { GtkDialog.Message(ex.Message, "Connection settings", false); }
            }
        }
        finally { GtkDialog.gtk_widget_destroy(dialog); }
    }
}
