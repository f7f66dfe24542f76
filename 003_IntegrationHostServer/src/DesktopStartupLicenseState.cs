/*
 * Checks the host's licence in the background while the desktop back end starts, and reports the
 * outcome as a startup phase that the launcher reads: DOCUMENT_VALIDATION_PENDING first, then
 * VALID (the licence service confirmed the licence), INVALID (the service answered with a refusal)
 * or FAILED (the service could not be reached). The outcome is kept by WorkflowHost, whose licence
 * checks stay closed until a licence is confirmed.
 */
using System.Net.Http;
using System.Reflection;
using DravaZo;
using DravaZo.LicenseService;

namespace IntegrationHost.Server;

internal static class DesktopStartupLicenseState
{
    /// <summary>
    /// The launch capability only authenticates the launcher's startup lines; the licence itself is
    /// the host's stored licence number.
    /// </summary>
    internal static Task Start(string capability)
    {
        WorkflowHostService.DesktopStartupPhaseObserver?.Invoke("DOCUMENT_VALIDATION_PENDING");
        return Task.Run(() =>
        {
            string state;
            try
            {
                Guid.TryParse(SharedSettings.GetSetting("LicenseNumber"), out var licenseNumber);
                var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
                using var client = LicenseProxy.GetLicenseService();
                WorkflowHostRes result = client.CheckWorkflowHostLicense(
                    licenseNumber.ToString(), version, WorkflowHost.Instance.InstanceName);
                // The service echoes the licence it confirmed; anything else is a refusal.
                state = licenseNumber != Guid.Empty && result?.Result == licenseNumber ? "valid" : "required";
            }
            catch (HttpRequestException exception) when (exception.StatusCode is not null)
            {
                // The service answered, and its answer was a refusal.
                Log.Instance.Warn(exception, "The licence service refused the licence.");
                state = "required";
            }
            catch (Exception exception)
            {
                Log.Instance.Warn(exception, "The licence service could not be reached.");
                state = "unavailable";
            }
            WorkflowHost.Instance.SetLicenseState(state);
            WorkflowHostService.DesktopStartupPhaseObserver?.Invoke(state switch
            {
                "valid" => "DOCUMENT_VALIDATION_VALID",
                "required" => "DOCUMENT_VALIDATION_INVALID",
                _ => "DOCUMENT_VALIDATION_FAILED"
            });
        });
    }
}
