/*
 * The permission policy of one server as the permission store keeps it: roles (named lists of
 * capability ids), assignments of a role to a user or group over resources, the principals the
 * policy knows by name, and the admission grants (Server.Access) that let a principal in at all.
 * Revision counts the saves; a save names the revision it was based on.
 */
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public sealed class PermissionSnapshot
    {
        public string ServerId { get; set; } = string.Empty;
        public string StoreId { get; set; } = string.Empty;
        public long Revision { get; set; }
        public List<PermissionRole> Roles { get; set; } = new List<PermissionRole>();
        public List<PermissionAssignment> Assignments { get; set; } = new List<PermissionAssignment>();
        public List<PermissionPrincipalRecord> Principals { get; set; } = new List<PermissionPrincipalRecord>();
        public List<ServerAccessGrant> ServerAccessGrants { get; set; } = new List<ServerAccessGrant>();
    }

    public sealed class PermissionRole
    {
        public string Id { get; set; } = string.Empty;
        public string ServerId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public List<string> CapabilityIds { get; set; } = new List<string>();
    }

    /// <summary>
    /// With SelectedResources the role holds on the listed resources; with AllResources it holds on
    /// every resource, current or future, of the listed kinds.
    /// </summary>
    public sealed class PermissionAssignment
    {
        public string Id { get; set; } = string.Empty;
        public string ServerId { get; set; } = string.Empty;
        public PermissionPrincipalRef Principal { get; set; } = new PermissionPrincipalRef();
        public string RoleId { get; set; } = string.Empty;
        public PermissionScopeKind ScopeKind { get; set; }
        public List<PermissionResourceRef> Resources { get; set; } = new List<PermissionResourceRef>();
        public List<PermissionResourceKind> ResourceKinds { get; set; } = new List<PermissionResourceKind>();
    }

    public sealed class PermissionPrincipalRef
    {
        public PermissionPrincipalType Type { get; set; }
        public string Issuer { get; set; } = string.Empty;
        public string SubjectId { get; set; } = string.Empty;
    }

    public sealed class PermissionPrincipalRecord
    {
        public PermissionPrincipalRef Principal { get; set; } = new PermissionPrincipalRef();
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
    }

    public sealed class ServerAccessGrant
    {
        public string Id { get; set; } = string.Empty;
        public string ServerId { get; set; } = string.Empty;
        public PermissionPrincipalRef Principal { get; set; } = new PermissionPrincipalRef();
    }

    public sealed class PermissionResourceRef
    {
        public string ServerId { get; set; } = string.Empty;
        public PermissionResourceKind Kind { get; set; }
        public string ResourceId { get; set; } = string.Empty;
    }

    public sealed class PermissionResourceOption
    {
        public PermissionResourceRef Resource { get; set; } = new PermissionResourceRef();
        public string Name { get; set; } = string.Empty;
    }
}
