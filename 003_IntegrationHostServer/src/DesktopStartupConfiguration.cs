/*
 * Builds the startup settings the desktop proxy serves to the editor while the back end starts.
 * The payload is one base64 line: {"capability": <the launch capability>, "settings": {the five
 * editor and data-table settings}}. The proxy checks the capability against its own copy, so
 * without a well-formed capability there is nothing to send.
 */
using System.Text.Json;
using DravaZo;

namespace IntegrationHost.Server;

internal static class DesktopStartupConfiguration
{
    internal static string TryCreate(string capability)
    {
        // The launcher passes 32 random bytes as 64 hex characters.
        if (capability is not { Length: 64 } || !capability.All(Uri.IsHexDigit))
            return null;
        try
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new
            {
                capability,
                settings = new
                {
                    SharedSettings.HideDataTablePopup,
                    SharedSettings.HideEditorInlinePopup,
                    EditorInlinePopupSide = SharedSettings.EditorInlinePopupSide ?? string.Empty,
                    DravaZoWebDataTableRepository = SharedSettings.HL7DataTableRepository ?? string.Empty,
                    DravaZoWebDataTableGroup = SharedSettings.DataTableGroup ?? string.Empty
                }
            });
            return Convert.ToBase64String(payload);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unreadable settings leave the editor to ask the back end for them later.
            Log.Instance.Warn(exception, "Could not read the desktop startup settings.");
            return null;
        }
    }
}
