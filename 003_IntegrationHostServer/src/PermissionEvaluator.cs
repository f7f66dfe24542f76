/*
 * Decides permission questions against one policy snapshot. A subject is a user with the groups it
 * belongs to. Server.Access (admission) comes only from ServerAccessGrants; every other capability
 * needs admission plus an assignment, to the user or one of its groups, of a role holding the
 * capability over the resource. The validator checks a policy before it is stored, and the safety
 * check refuses a change that would take administrator access away from a subject that has it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationHost.Server;
using IntegrationHost.Types;

namespace IntegrationHost.Authorization;

/// <summary>
/// The user and the groups it belongs to, as permission questions see them; Evaluate treats the
/// user and each non-null group alike when it matches grants and assignments.
/// </summary>
public sealed class PermissionSubject
{
    public PermissionPrincipalRef UserRef { get; set; }
    public List<PermissionPrincipalRef> GroupRefs { get; set; } = new();
}

public sealed record PermissionDecision(bool Allowed);

public static class PermissionEvaluator
{
    /// <summary>
    /// Two principals match only when type, issuer and subject id all agree, compared ordinally
    /// (case-sensitive); a null on either side never matches, so a grant or assignment with no
    /// principal admits no one.
    /// </summary>
    internal static bool Same(PermissionPrincipalRef a, PermissionPrincipalRef b)
        => a != null && b != null && a.Type == b.Type && string.Equals(a.Issuer, b.Issuer, StringComparison.Ordinal) && string.Equals(a.SubjectId, b.SubjectId, StringComparison.Ordinal);

    public static PermissionDecision Evaluate(PermissionSnapshot snapshot, PermissionSubject subject, PermissionResourceRef resource, string capability)
    {
        // A missing snapshot, user or resource, or a resource of another server, is answered with
        // a denial rather than an exception.
        if (snapshot == null || subject?.UserRef == null || resource == null || !string.Equals(resource.ServerId, snapshot.ServerId, StringComparison.Ordinal))
            return new PermissionDecision(false);
        // The user comes first, then its groups; null group entries are dropped so they can never
        // match.
        var principals = new[] { subject.UserRef }.Concat(subject.GroupRefs ?? new()).Where(item => item != null).ToList();
        // Admission: without a server access grant to the user or one of its groups, every
        // capability is denied, even one that an assigned role holds.
        if (!(snapshot.ServerAccessGrants ?? new()).Any(grant => principals.Any(principal => Same(grant.Principal, principal))))
            return new PermissionDecision(false);
        // Server.Access is settled by admission alone, and only for the server resource itself;
        // asked about a workflow, an admitted subject is still denied Server.Access.
        if (capability == "Server.Access")
            return new PermissionDecision(resource.Kind == PermissionResourceKind.Server && resource.ResourceId == snapshot.ServerId);
        // A capability that does not apply to the resource's kind is denied before any role is
        // looked at.
        if (!PermissionCapabilities.AppliesTo(capability, resource.Kind))
            return new PermissionDecision(false);
        // Ids of the roles holding the capability, matched ordinally; roles with no capability
        // list hold nothing.
        var roles = (snapshot.Roles ?? new()).Where(role => role.CapabilityIds?.Contains(capability) == true).Select(role => role.Id).ToHashSet(StringComparer.Ordinal);
        // Allowed when one assignment at least names such a role, belongs to the user or one of
        // its groups, and covers the resource.
        return new PermissionDecision((snapshot.Assignments ?? new()).Any(assignment => roles.Contains(assignment.RoleId)
            && principals.Any(principal => Same(assignment.Principal, principal)) && Covers(assignment, resource)));
    }

    /// <summary>
    /// An all-resources scope covers by kind alone: ResourceKinds [Workflow] covers every workflow.
    /// A selected scope needs kind, server and id to be equal with ordinal ==, so an id matches
    /// only in the exact canonical form the validator requires of stored resources.
    /// </summary>
    static bool Covers(PermissionAssignment assignment, PermissionResourceRef resource) => assignment.ScopeKind == PermissionScopeKind.AllResources
        ? assignment.ResourceKinds?.Contains(resource.Kind) == true
        : assignment.Resources?.Any(item => item.Kind == resource.Kind && item.ServerId == resource.ServerId && item.ResourceId == resource.ResourceId) == true;

    /// <summary>
    /// Administrator means admitted to the server and holding Server.Administer over the server
    /// resource itself.
    /// </summary>
    internal static bool IsAdministrator(PermissionSnapshot snapshot, PermissionSubject subject)
    {
        var server = new PermissionResourceRef { ServerId = snapshot.ServerId, Kind = PermissionResourceKind.Server, ResourceId = snapshot.ServerId };
        return Evaluate(snapshot, subject, server, "Server.Access").Allowed && Evaluate(snapshot, subject, server, "Server.Administer").Allowed;
    }
}

public static class PermissionPolicyValidator
{
    /// <summary>Throws ArgumentException naming the first problem found.</summary>
    public static void Validate(PermissionSnapshot snapshot)
    {
        // The four lists must be present, though each may be empty, and the server id must not be
        // blank.
        if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.ServerId) || snapshot.Roles == null || snapshot.Assignments == null || snapshot.Principals == null || snapshot.ServerAccessGrants == null)
            throw new ArgumentException("The permission policy is incomplete.");
        void Principal(PermissionPrincipalRef principal)
        {
            // Enum.IsDefined refuses a principal type cast from a number that names no member.
            if (principal == null || !Enum.IsDefined(principal.Type) || string.IsNullOrWhiteSpace(principal.Issuer) || string.IsNullOrWhiteSpace(principal.SubjectId))
                throw new ArgumentException("Every user and group needs a type, an issuer and an identifier.");
        }
        void Unique(IEnumerable<string> ids, string what)
        {
            var list = ids.ToList();
            // Null, blank and repeated ids are all refused; ordinal comparison keeps "a" and "A"
            // apart.
            if (list.Any(string.IsNullOrWhiteSpace) || list.Distinct(StringComparer.Ordinal).Count() != list.Count)
                throw new ArgumentException("Every " + what + " needs its own identifier.");
        }
        // A null role yields a null id here and is refused, so the loop below never meets a null
        // role.
        Unique(snapshot.Roles.Select(role => role?.Id), "role");
        foreach (var role in snapshot.Roles)
        {
            if (role.ServerId != snapshot.ServerId || string.IsNullOrWhiteSpace(role.Name) || role.CapabilityIds == null)
                throw new ArgumentException("The role '" + role.Id + "' is incomplete or belongs to another server.");
            // Server.Access may not sit in a role, because admission comes only from grants; a
            // null capability id is looked up as empty and refused.
            if (role.CapabilityIds.Any(id => id == "Server.Access" || !PermissionCapabilities.All.ContainsKey(id ?? string.Empty)))
                throw new ArgumentException("The role '" + role.Name + "' names an unknown capability.");
        }
        Unique(snapshot.Assignments.Select(assignment => assignment?.Id), "assignment");
        foreach (var assignment in snapshot.Assignments)
        {
            Principal(assignment.Principal);
            if (assignment.ServerId != snapshot.ServerId || !snapshot.Roles.Any(role => role.Id == assignment.RoleId))
                throw new ArgumentException("An assignment names an unknown role or another server.");
            // Selected resources need at least one resource and no kinds (null or empty), all
            // resources the reverse; any other scope value is refused.
            bool valid = assignment.ScopeKind switch
            {
                PermissionScopeKind.SelectedResources => assignment.Resources?.Count > 0 && assignment.ResourceKinds?.Count is null or 0,
                PermissionScopeKind.AllResources => assignment.ResourceKinds?.Count > 0 && assignment.Resources?.Count is null or 0,
                _ => false
            };
            if (!valid)
                throw new ArgumentException("An assignment must name either resources or, for all resources, resource kinds.");
            // Each selected resource must be in canonical form, so Covers can compare ids exactly.
            foreach (var resource in assignment.Resources ?? new())
                Resource(snapshot.ServerId, resource);
        }
        Unique(snapshot.ServerAccessGrants.Select(grant => grant?.Id), "server access grant");
        foreach (var grant in snapshot.ServerAccessGrants)
        {
            Principal(grant.Principal);
            if (grant.ServerId != snapshot.ServerId)
                throw new ArgumentException("A server access grant belongs to another server.");
        }
        // Each grant is compared with the grants before it, so a principal granted twice is
        // refused even under two different grant ids.
        if (snapshot.ServerAccessGrants.Where((grant, index) => snapshot.ServerAccessGrants.Take(index).Any(other => PermissionEvaluator.Same(other.Principal, grant.Principal))).Any())
            throw new ArgumentException("A user or group has server access twice.");
        // A null entry reaches Principal as null and is refused.
        foreach (var principal in snapshot.Principals)
            Principal(principal?.Principal);
    }

    static void Resource(string serverId, PermissionResourceRef resource)
    {
        if (resource == null || resource.ServerId != serverId || string.IsNullOrWhiteSpace(resource.ResourceId))
            throw new ArgumentException("A resource is incomplete or belongs to another server.");
        // Each kind has one canonical id: a workflow GUID in lowercase "D" form, so
        // "3F2504E0-4F89-11D3-9A0C-0305E82C3301" is refused; a lookup table "Orders.csv" is
        // refused, since its canonical form is "Orders". Invalid table names throw from
        // DataTablePermissionResource itself, and an unknown kind maps to null and is refused.
        string canonical = resource.Kind switch
        {
            PermissionResourceKind.Server => resource.ResourceId == serverId ? resource.ResourceId : null,
            PermissionResourceKind.Workflow => Guid.TryParse(resource.ResourceId, out var id) && id != Guid.Empty ? id.ToString("D") : null,
            PermissionResourceKind.LookupTable => DataTablePermissionResource.ForLookupTable(resource.ResourceId),
            PermissionResourceKind.DataTable => DataTablePermissionResource.ForDataTable(resource.ResourceId),
            PermissionResourceKind.WorkflowFolder => DataTablePermissionResource.ForDataTableDirectory(resource.ResourceId),
            _ => null
        };
        if (!string.Equals(canonical, resource.ResourceId, StringComparison.Ordinal))
            throw new ArgumentException("The resource '" + resource.ResourceId + "' is not valid for its kind.");
    }
}

public static class PermissionAdministratorSafety
{
    /// <summary>
    /// Every subject that administers the server under before must still administer it under
    /// after. Only an explicit recovery reset by a recovery administrator may drop them.
    /// </summary>
    public static void RequirePreserved(PermissionSnapshot before, PermissionSnapshot after, IEnumerable<PermissionSubject> subjects, AdminRequestIdentity actor, bool recoveryReset)
    {
        // A recovery reset skips the preservation check entirely, but only for an explicit
        // recovery administrator; anyone else is refused.
        if (recoveryReset)
        {
            if (!AdminSecurityService.IsExplicitPermissionRecoveryAdministrator(actor))
                throw new UnauthorizedAccessException("Only an active recovery session can reset administrator access.");
            return;
        }
        // With no earlier policy there is no administrator to preserve.
        if (before == null)
            return;
        // A missing after policy counts as losing administrator access; a null subject list checks
        // no one.
        if ((subjects ?? Enumerable.Empty<PermissionSubject>()).Any(subject => PermissionEvaluator.IsAdministrator(before, subject) && (after == null || !PermissionEvaluator.IsAdministrator(after, subject))))
            throw new InvalidOperationException("This change would remove administrator access from a verified SSO administrator. Keep an administrator assignment, or use an intentional recovery reset.");
    }
}

public static class PermissionPolicyChanges
{
    /// <summary>True when the policy lets anyone in: a server access grant or an assignment exists.</summary>
    public static bool HasConfiguredAccess(PermissionSnapshot snapshot)
        => snapshot?.ServerAccessGrants?.Count > 0 || snapshot?.Assignments?.Count > 0;
}
