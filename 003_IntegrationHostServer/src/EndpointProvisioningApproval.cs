/*
 * Asks the installed privileged helper, through a client built from its installed configuration,
 * to propose one of three endpoint operations, waiting synchronously up to five seconds, then
 * turns the helper's reply into a message for the administrator. Propose returns explanatory text,
 * rather than throwing, when the platform or privilege mode rules out approval. ReviewHint accepts
 * only a pending status whose JSON record has exactly one non-empty Guid "Id", and throws on a
 * malformed record.
 */
using IntegrationSoup.PrivilegedHelper;
using System.Security.Cryptography;
using System.Text.Json;

namespace IntegrationHost.Server;

/// <summary>
/// Creates a pending elevated provisioning request for an endpoint resource and describes how an administrator can review it.
/// Existing conflicts are not replaced automatically.
/// </summary>
public static class EndpointProvisioningApproval
{
    public static string Propose(string operation, string target, string certificate)
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Windows endpoint approval is unavailable on this platform.";
        }

        if (!DravaZo.RuntimePrivileges.RuntimePrivilegeGuard.IsEnabled)
        {
            return "Endpoint approval requires the Restricted host privilege mode and its installed helper.";
        }

        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var client = WindowsProvisioningClient.FromInstalledConfiguration();
        // Operation names match exactly and are case-sensitive, so any other string throws before
        // the helper is contacted; certificate is passed only for HttpsIpBinding.
        var operation_task = operation switch
        {
            "HttpUrlAcl" => client.ProposeHttpUrlAclAsync(target, cancellation.Token),
            "HttpsIpBinding" => client.ProposeHttpsIpBindingAsync(target, certificate, cancellation.Token),
            "DirectTlsKeyRead" => client.ProposeDirectTlsKeyReadAsync(target, cancellation.Token),
            _ => throw new InvalidOperationException("Unsupported endpoint approval request.")
        };
        // Blocks the calling thread until the helper answers or the five-second token cancels, and
        // cancellation or call failures surface as exceptions here.
        var response = operation_task.GetAwaiter().GetResult();
        return ReviewHint(response.Success, response.Status, response.Json);
    }

    public static string ReviewHint(bool success, string status, string json)
    {
        // A failed call or any other status returns the inspection message without reading the
        // JSON.
        if (!success || status != "PendingAdministratorApproval")
        {
            return "The helper did not create an approval request. A server administrator must inspect the existing resource and installed provisioning policy.";
        }

        if (string.IsNullOrWhiteSpace(json) || json.Length > 65536)
        {
            throw new InvalidOperationException("The helper returned an invalid endpoint request record.");
        }

        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
        var root = document.RootElement;
        int identity_count = 0;
        // Counting the Ids rejects records with a duplicated Id, which GetProperty alone would not
        // detect; a root that is not an object makes EnumerateObject throw.
        foreach (var property in root.EnumerateObject())
        {
            if (property.NameEquals("Id")) identity_count++;
        }

        if (identity_count != 1 ||
            !root.GetProperty("Id").TryGetGuid(out var id) ||
            id == Guid.Empty)
        {
            throw new InvalidOperationException("The helper returned an invalid endpoint request identity.");
        }

        return "Administrator review request " + id.ToString("D") +
            " was recorded. On the server, an elevated administrator can run " +
            HelperPaths.ReviewCommand(id) +
            ". Retry endpoint startup after approval and application. Existing conflicts are not replaced automatically.";
    }
}
