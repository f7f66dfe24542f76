/*
 * Drives the folder-approval workflow for the host's service account, from a new request through
 * status checks to applying approved access, and every entry point returns a status object instead
 * of throwing. ProposeAsync validates the requested path and submits it to the installed
 * provisioning helper, InspectAsync reads back an existing request, and ApplyAsync asks the helper
 * to carry out the approved operation. All three send the helper's reply through ProjectResponse,
 * which checks the reply's JSON record field by field before any of its values reach the result.
 * Each call loads the folder policy and the helper client again, so no state is kept between
 * calls.
 */
using DravaZo.RuntimePrivileges;
using IntegrationHost.Types;
using EvraNor.PrivilegedHelper;
using System.Text.Json;

namespace IntegrationHost.Server;

/// <summary>
/// Static entry points for the folder-approval panel; validation errors and helper errors are
/// turned into "Rejected" results by Failure.
/// </summary>
public static class WorkingDataApprovalBridge
{
    /// <summary>
    /// Submits a new folder request and projects the helper's record of it; expectedId is null
    /// because the helper assigns the request id.
    /// </summary>
    public static async Task<WorkflowWorkingDataApprovalResult> ProposeAsync(
        WorkflowWorkingDataRequest request,
        CancellationToken cancellation)
    {
        if (!IsRestrictedWindowsHost()) return Disabled();
        try
        {
            // A null request gives a null purpose, which FolderForRequest rejects, so the request
            // is never null by the policy-version check below.
            var folder = FolderForRequest(request?.Path, request?.Purpose);
            var policy = WorkingDataAccess.LoadPolicy();
            if (!string.Equals(policy.PolicyVersion, request.PolicyVersion, StringComparison.Ordinal))
                throw new InvalidOperationException("Folder policy changed. Refresh the panel before making a new request.");
            var client = WindowsProvisioningClient.FromInstalledConfiguration();
            // IncludeExistingDataChildren picks the tree proposal over the single-folder one; both
            // are passed true for every purpose except ReadDirectory.
            var response = request.IncludeExistingDataChildren
                ? await client.ProposeFolderTreeAsync(
                    folder,
                    request.Purpose != "ReadDirectory",
                    cancellation).ConfigureAwait(false)
                : await client.ProposeFolderAsync(
                    folder,
                    request.Purpose != "ReadDirectory",
                    cancellation).ConfigureAwait(false);
            return ProjectResponse(
                response.Success,
                response.Status,
                response.Message,
                response.Json,
                expectedId: null,
                policy.ApprovedRoot,
                DateTimeOffset.UtcNow);
        }
        catch (Exception error) { return Failure(error); }
    }

    /// <summary>
    /// Re-reads an existing request and requires the helper's record to carry the same id that was
    /// asked for.
    /// </summary>
    public static async Task<WorkflowWorkingDataApprovalResult> InspectAsync(
        Guid requestId,
        CancellationToken cancellation)
    {
        if (!IsRestrictedWindowsHost()) return Disabled();
        try
        {
            if (requestId == Guid.Empty)
                throw new InvalidDataException("Select an existing folder request.");
            var policy = WorkingDataAccess.LoadPolicy();
            var response = await WindowsProvisioningClient
                .FromInstalledConfiguration()
                .GetRequestAsync(requestId, cancellation)
                .ConfigureAwait(false);
            return ProjectResponse(
                response.Success,
                response.Status,
                response.Message,
                response.Json,
                requestId,
                policy.ApprovedRoot,
                DateTimeOffset.UtcNow);
        }
        catch (Exception error) { return Failure(error); }
    }

    /// <summary>
    /// Fetches and re-validates the request record, then asks the helper to execute it only when
    /// the projection allows direct application.
    /// </summary>
    public static async Task<WorkflowWorkingDataApprovalResult> ApplyAsync(
        Guid requestId,
        CancellationToken cancellation)
    {
        if (!IsRestrictedWindowsHost()) return Disabled();
        try
        {
            if (requestId == Guid.Empty)
                throw new InvalidDataException("Select an existing folder request.");
            var policy = WorkingDataAccess.LoadPolicy();
            var client = WindowsProvisioningClient.FromInstalledConfiguration();
            var record = await client.GetRequestAsync(requestId, cancellation)
                .ConfigureAwait(false);
            var projected = ProjectResponse(
                record.Success,
                record.Status,
                record.Message,
                record.Json,
                requestId,
                policy.ApprovedRoot,
                DateTimeOffset.UtcNow);
            // Only an approved, unrevoked ThisFolderOnly record sets CanApplyApprovedAccess;
            // pending, expired, revoked or subtree records return here with the helper's reason
            // appended.
            if (!projected.Success || !projected.CanApplyApprovedAccess)
            {
                projected.Message =
                    "The helper has not supplied a current administrator-approved folder operation. "
                    + projected.Message;
                return projected;
            }
            // The record already passed ProjectResponse, so its Digest is a checked 64-character
            // hex string that is sent back with the execute call.
            using var document = JsonDocument.Parse(record.Json);
            var digest = document.RootElement.GetProperty("Digest").GetString();
            var applied = await client.ExecuteApprovedAsync(requestId, digest!, cancellation)
                .ConfigureAwait(false);
            projected.Success = applied.Success;
            projected.Status = applied.Status;
            projected.Message = applied.Message;
            // Clearing these stops the result from offering the same operation again once the
            // helper has acted on it.
            projected.CanApplyApprovedAccess = false;
            projected.LocalApprovalCommand = "";
            // Any of these three statuses counts as a completed grant, and the message is then
            // rewritten depending on whether the folder lies inside the approved root.
            if (applied.Success &&
                (applied.Status == "Ready" ||
                 applied.Status == "AlreadyCompleted" ||
                 applied.Status == "DirectoryObjectGranted"))
            {
                if (projected.WithinWorkingDataRoot)
                    projected.Message =
                        $"The approved folder operation was applied to '{projected.Folder}'. " +
                        "Test server access to verify the host's current access. A folder-object grant alone does not prove access to existing files or future inherited permissions.";
                else
                {
                    projected.Status = "GrantedOutsideWorkingDataPolicy";
                    projected.Message =
                        $"Approved permissions applied to '{projected.Folder}'. " +
                        "This folder is outside the installed browser root. Folder browsing and this panel's access test remain limited to that root; your workflow path was not changed.";
                }
            }
            return projected;
        }
        catch (Exception error) { return Failure(error); }
    }

    /// <summary>
    /// Turns a requested path and purpose into the folder that needs access; for WriteFile the file
    /// name is removed first.
    /// </summary>
    public static string FolderForRequest(string? path, string? purpose)
    {
        // A null or unknown purpose is rejected before the path is looked at.
        if (purpose is not "ReadDirectory" and not "WriteDirectory" and
            not "WriteFile")
            throw new InvalidDataException(
                "Select a read-directory, write-directory or write-file operation.");
        // The "${" check keeps unresolved expressions out, so only literal paths reach the helper.
        if (string.IsNullOrWhiteSpace(path) ||
            path.Length > 1024 ||
            path.Any(char.IsControl) ||
            path.Contains("${", StringComparison.Ordinal))
            throw new InvalidDataException(
                "Use a concrete existing Windows server folder; expressions cannot request permissions.");
        if (purpose == "WriteFile")
        {
            // Example: "C:\Data\out.csv" has its last backslash at index 7 and becomes "C:\Data";
            // "C:\out.csv" (index 2) and a path ending in a backslash are rejected.
            var separator = path.LastIndexOf('\\');
            if (separator < 3 || separator == path.Length - 1)
                throw new InvalidDataException(
                    "Select a file within an existing server folder.");
            path = path[..separator];
        }
        return RequireFolder(path);
    }

    /// <summary>
    /// Accepts only drive-letter paths such as "D:\Data\In" that are below the drive root; the bare
    /// root "D:\", UNC paths and trailing backslashes all fail here.
    /// </summary>
    static string RequireFolder(string? path)
    {
        if (string.IsNullOrEmpty(path) ||
            path.Length < 4 ||
            path.Length > 1024 ||
            !char.IsAsciiLetter(path[0]) ||
            path[1] != ':' ||
            path[2] != '\\' ||
            path.EndsWith("\\", StringComparison.Ordinal))
            throw new InvalidDataException(
                "Use a local Windows folder below a drive root. UNC access requires an explicit network identity and share policy.");
        // The scan starts at the backslash after the drive letter, so a colon anywhere after
        // position 1 is rejected.
        if (path[2..].Any(character => char.IsControl(character) || "<>:\"/|?*".Contains(character)))
            throw new InvalidDataException("The folder contains unsupported Windows path characters.");
        // Splitting what follows "X:\" also catches doubled backslashes, which show up as empty
        // components.
        foreach (var component in path[3..].Split('\\'))
        {
            if (string.IsNullOrWhiteSpace(component) ||
                component is "." or ".." ||
                component.EndsWith(" ", StringComparison.Ordinal) ||
                component.EndsWith(".", StringComparison.Ordinal))
                throw new InvalidDataException(
                    "The folder must use canonical Windows path components.");
        }
        return path;
    }

    /// <summary>
    /// Validates a helper reply and maps its record onto a result; any violation throws
    /// InvalidDataException, as does the KeyNotFoundException from a missing required property, and
    /// the caller's catch turns it into a rejection.
    /// </summary>
    public static WorkflowWorkingDataApprovalResult ProjectResponse(
        bool success,
        string status,
        string message,
        string json,
        Guid? expectedId,
        string? approvedRoot,
        DateTimeOffset now)
    {
        var result = new WorkflowWorkingDataApprovalResult
        {
            Success = success,
            Status = status ?? "Rejected",
            Message = message ?? ""
        };
        // Failed replies are passed through unparsed, with a null status becoming "Rejected".
        if (!success) return result;
        if (status is not "PendingAdministratorApproval" and not "Inspection")
            throw new InvalidDataException("Unexpected helper inspection status.");
        if (string.IsNullOrWhiteSpace(json) || json.Length > 65536)
            throw new InvalidDataException("The helper returned an invalid request record.");
        // The size check above and MaxDepth limit how much of the reply is parsed.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 12 });
        var root = document.RootElement;
        RejectDuplicateFields(root);
        if (root.ValueKind != JsonValueKind.Object ||
            !root.GetProperty("Id").TryGetGuid(out var id) ||
            id == Guid.Empty ||
            (expectedId is not null && id != expectedId.Value))
            throw new InvalidDataException("The helper returned a different request identity.");
        var digest = root.GetProperty("Digest").GetString();
        if (digest is null || digest.Length != 64 ||
            digest.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidDataException("The helper returned an invalid operation digest.");
        var operation = root.GetProperty("Operation");
        var intentKind = operation.GetProperty("Intent").GetProperty("Kind").GetString();
        if (intentKind is not "DirectoryRead" and not "DirectoryModify")
            throw new InvalidDataException("This endpoint accepts folder requests only.");
        // A missing Scope is read as ThisFolderOnly, and only the two listed scopes are accepted.
        result.Scope = operation.GetProperty("Intent").TryGetProperty("Scope", out var scope)
                         ? scope.GetString()
                         : "ThisFolderOnly";
        if (result.Scope != "ThisFolderOnly" &&
            result.Scope != "BoundedDataSubtree")
            throw new InvalidDataException("Unsupported folder approval scope.");
        result.RequestId = id;
        result.Folder = RequireFolder(operation.GetProperty("CanonicalTarget").GetString());
        result.ServiceIdentity = operation.GetProperty("RuntimeAccountSid").GetString() ?? "";
        // The identity must start with "S-1-", be at most 184 characters, and contain only digits,
        // hyphens and 'S'.
        if (!result.ServiceIdentity.StartsWith("S-1-", StringComparison.Ordinal) ||
            result.ServiceIdentity.Length > 184 ||
            result.ServiceIdentity.Any(character => !char.IsAsciiDigit(character) && character != '-' && character != 'S'))
            throw new InvalidDataException("The helper returned an invalid service identity.");
        result.RequestedRights = intentKind == "DirectoryRead" ? "Read" : "Modify";
        // Example: with approvedRoot "D:\Data\", "D:\Data" and "D:\Data\In" are inside, but
        // "D:\DataOld" is not, because the prefix used is "D:\Data\" and the comparison ignores
        // case.
        result.WithinWorkingDataRoot =
            !string.IsNullOrWhiteSpace(approvedRoot) &&
            (string.Equals(result.Folder, approvedRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) ||
             result.Folder.StartsWith(approvedRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase));
        var hasExpiry = root.TryGetProperty("ExpiresAt", out var expires);
        var hasApproval = root.TryGetProperty("ApprovedAt", out var approved);
        // A record must carry exactly one of ExpiresAt (still pending) or ApprovedAt (decided);
        // having both or neither is rejected.
        if (hasExpiry == hasApproval)
            throw new InvalidDataException("Ambiguous helper approval state.");
        if (hasExpiry)
        {
            result.ExpiresAt = expires.GetDateTimeOffset();
            // An expiry equal to now already counts as expired, and only unexpired requests get a
            // review command.
            result.Status = result.ExpiresAt <= now ? "Expired" : "PendingAdministratorApproval";
            if (result.ExpiresAt > now)
                result.LocalApprovalCommand =
                    HelperPaths.ReviewCommand(id);
            result.Message = result.ExpiresAt <= now
                ? "This folder request expired. Make a new request for administrator review."
                : "Folder request recorded. A server administrator must review and approve the exact folder and service identity in the installed companion.";
        }
        else
        {
            // Approval times up to one minute after now are allowed; later ones are rejected.
            if (approved.GetDateTimeOffset() > now.AddMinutes(1))
                throw new InvalidDataException("The approval time is invalid.");
            var revoked = root.GetProperty("Revoked").GetBoolean();
            result.Status = revoked ? "Revoked" : "Approved";
            // Subtree approvals are never applied from here; they get the review command instead.
            result.CanApplyApprovedAccess = !revoked && result.Scope == "ThisFolderOnly";
            if (!revoked && result.Scope == "BoundedDataSubtree")
                result.LocalApprovalCommand = HelperPaths.ReviewCommand(id);
            result.Message = revoked
                ? "The administrator revoked this folder approval."
                : result.Scope == "BoundedDataSubtree"
                    ? "Administrator approval is recorded. The local companion must apply this data-tree operation during explicit service maintenance; the browser cannot stop or reconfigure the service."
                    : "Administrator approval is recorded. Apply approved access to ask the helper to recheck and perform that exact operation.";
        }
        return result;
    }

    /// <summary>
    /// Walks every object and array, so a name repeated at any depth, compared case-sensitively,
    /// rejects the whole record.
    /// </summary>
    static void RejectDuplicateFields(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("The helper record contains duplicate fields.");
                RejectDuplicateFields(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) RejectDuplicateFields(item);
        }
    }

    static WorkflowWorkingDataApprovalResult Disabled() => new()
    {
        Status = "Unavailable",
        Message =
            "Folder approval uses the installed Windows provisioning helper and is available only when the host runs in Restricted privilege mode."
    };

    /// <summary>
    /// Cancellation gets its own message because the helper may already have acted on the request.
    /// </summary>
    static WorkflowWorkingDataApprovalResult Failure(Exception error) => new()
    {
        Status = "Rejected",
        Message = error is OperationCanceledException
            ? "The folder request was cancelled; inspect its status before retrying."
            : error.Message
    };
    /// <summary>
    /// Both conditions are checked at the start of every entry point, before any helper call.
    /// </summary>
    static bool IsRestrictedWindowsHost() =>
        OperatingSystem.IsWindows() &&
        RuntimePrivilegeGuard.IsEnabled;
}
