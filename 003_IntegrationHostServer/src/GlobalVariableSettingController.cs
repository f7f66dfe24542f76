/*
 * The host's global variables as Server Overview compares them: each definition's name, storage,
 * purpose and whether a value is stored, never the value itself. ServerRole, which the server's role
 * answers, is listed as read-only. Needs a management administrator.
 */
using DravaZo.GlobalVariables;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed class GlobalVariableMetadata
{
    public string Name { get; set; }
    public bool HasStoredValue { get; set; }
    public bool EncryptValue { get; set; }
    public bool IsReadOnly { get; set; }
    public StorageLocations StorageLocation { get; set; }
    public GlobalVariablePurpose Purpose { get; set; }
}

public sealed class GlobalVariableSettingController : ControllerBase
{
    [HttpGet("GlobalVariableSetting/Metadata")]
    public List<GlobalVariableMetadata> GetAllMetadata()
    {
        AdminSecurityService.RequireManagementAdministratorRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        var variables = GlobalVariables.Instance;
        var result = new List<GlobalVariableMetadata> { new() { Name = GlobalVariables.ServerRoleVariableName, HasStoredValue = true, IsReadOnly = true } };
        result.AddRange(variables.ListGlobalVariableDefinitions()
            .Where(variable => !string.Equals(variable.Name, GlobalVariables.ServerRoleVariableName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(variable => variable.Name, StringComparer.OrdinalIgnoreCase)
            .Select(variable => new GlobalVariableMetadata
            {
                Name = variable.Name,
                HasStoredValue = variables.HasStoredValue(variable.Name),
                EncryptValue = variable.EncryptValue,
                StorageLocation = variable.StorageLocation,
                Purpose = variable.Purpose
            }));
        return result;
    }
}
