/*
 * The servers Server Overview can manage: this server ("self") and each attached server with the trust
 * generation its attachment has now. Administrators see every attachment; anyone else only the servers
 * whose own policy gives them Server.Access (the servers delegated to them).
 */
using IntegrationHost.Authorization;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed class AttachedServerInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public long TrustGeneration { get; set; }
}

public sealed class AttachedServerController : ControllerBase
{
    [HttpGet("AttachedServer")]
    public List<AttachedServerInfo> GetAll()
    {
        AdminSecurityService.RequireManagementAdministratorRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        return List(_ => true);
    }

    /// <summary>This server and the attached servers the signed-in user holds Server.Access on.</summary>
    internal List<AttachedServerInfo> GetDelegated()
    {
        var identity = AdminSecurityService.ValidateAuthenticatedRequest(Request.Headers.Cookie.ToString(), User?.Identity?.IsAuthenticated == true,
            Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        return List(server => AdminSecurityService.CanAccessAttachedServer(identity, server));
    }

    static List<AttachedServerInfo> List(Func<AttachmentSnapshot, bool> include)
    {
        var result = new List<AttachedServerInfo> { new() { Id = "self", Name = WorkflowHost.Instance.InstanceName } };
        result.AddRange(AdminSecurityService.LoadAttachments()
            .Where(item => include(new AttachmentSnapshot { Id = item.Id, TrustGeneration = item.TrustGeneration }))
            .Select(item => new AttachedServerInfo { Id = item.Id, Name = item.Name, BaseUrl = item.BaseUrl, TrustGeneration = item.TrustGeneration }));
        return result;
    }
}
