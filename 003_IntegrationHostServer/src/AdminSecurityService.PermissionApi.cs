/*
 * The permission administration API behind PermissionManagementController: the policy with the
 * resources it can name, a save that must name the revision it was based on and must not take
 * administrator access from a verified SSO administrator, the caller's own access, and the
 * evaluation of any user and groups against the policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntegrationHost.Authorization;
using IntegrationHost.Types;

namespace IntegrationHost.Server
{
    public static partial class AdminSecurityService
    {
        /// <summary>
        /// Reads go through GetPermissionSnapshot. A save is applied under SyncRoot only after the
        /// revision, the server and store ids, the policy validator and administrator safety all
        /// pass; a fresh GetPermissionManagement result is then returned. When
        /// PermissionFixture.Value is set, the policy lives in that fixture and its revision is
        /// advanced here instead of by the permission store. Capability questions are answered one
        /// capability at a time against a single snapshot.
        /// </summary>
        internal static PermissionManagementResponse GetPermissionManagement()
        {
            PermissionSnapshot snapshot = GetPermissionSnapshot();
            var resources = new List<PermissionResourceOption>
            {
                new PermissionResourceOption { Resource = ServerResource(snapshot.ServerId), Name = WorkflowHost.Instance.InstanceName }
            };
            // Workflow ids use format D, hyphenated without braces, so resource ids carry that
            // spelling.
            resources.AddRange(WorkflowHost.Instance.GetWorkflows().Select(workflow => new PermissionResourceOption
            {
                Resource = new PermissionResourceRef { ServerId = snapshot.ServerId, Kind = PermissionResourceKind.Workflow, ResourceId = workflow.Id.ToString("D") },
                Name = workflow.Name
            }));
            resources.AddRange(PermissionTableResourceCatalog.GetResources(snapshot.ServerId));
            return new PermissionManagementResponse
            {
                Snapshot = snapshot,
                Resources = resources,
                Capabilities = PermissionCapabilities.All.Keys.ToList(),
                StorageProvider = (PermissionFixture.Value == null ? permissionConfiguration?.Provider : null)?.ToString() ?? string.Empty,
                FollowsSystemDatabase = PermissionFixture.Value == null && permissionConfiguration?.FollowsSystemDatabase == true
            };
        }

        internal static PermissionManagementResponse SavePermissionManagement(PermissionSaveRequest request, AdminRequestIdentity actor)
        {
            if (request?.Snapshot == null)
                throw new ArgumentException("A permission policy is required.");
            lock (SyncRoot)
            {
                PermissionSnapshot before = GetPermissionSnapshot();
                // A save based on revision 4 while the stored policy is at 5 is refused, and the
                // exception carries the current revision 5.
                if (request.ExpectedRevision != before.Revision)
                    throw new PermissionConcurrencyException(before.Revision);
                PermissionSnapshot after = ClonePermissionValue(request.Snapshot);
                if (after.ServerId != before.ServerId || after.StoreId != before.StoreId)
                    throw new ArgumentException("The permission policy belongs to another server or store.");
                // Any revision sent by the client is replaced by the stored one before validation
                // and saving.
                after.Revision = before.Revision;
                PermissionPolicyValidator.Validate(after);
                // Runs before anything is written, so a refused change leaves the stored policy as
                // it was.
                PermissionAdministratorSafety.RequirePreserved(before, after, AdministratorSafetySubjects(actor), actor, request.ConfirmRecoveryAdministratorReset);
                var save = new PermissionSaveRequest { ExpectedRevision = before.Revision, Snapshot = after };
                if (PermissionFixture.Value != null)
                {
                    // In the fixture the revision is advanced here, for example from 5 to 6.
                    after.Revision = before.Revision + 1;
                    PermissionFixture.Value.Snapshot = after;
                    PermissionFixture.Value.SnapshotSource = null;
                }
                else
                {
                    // The save is waited on synchronously while SyncRoot is held, so saves from
                    // this method run one at a time.
                    permissionStore.SaveAsync(before.ServerId, save, PermissionActor(actor)).GetAwaiter().GetResult();
                }
            }
            // Called after the lock is released, so the response reflects the policy as stored
            // after the save.
            return GetPermissionManagement();
        }

        internal static PermissionCurrentAccessResponse GetCurrentPermissionAccess(AdminRequestIdentity identity)
        {
            string serverId = PermissionsServerId;
            return new PermissionCurrentAccessResponse
            {
                ServerId = serverId,
                IsAdministrator = identity.IsAdministrator,
                Capabilities = CurrentResourceCapabilities(identity, PermissionResourceKind.Server, serverId, null)
            };
        }

        /// <summary>The capabilities of the resource's kind that the caller may use on it, decided on one snapshot.</summary>
        internal static List<string> CurrentResourceCapabilities(AdminRequestIdentity identity, PermissionResourceKind kind, string resourceId, PermissionSnapshot snapshot)
        {
            // The policy is skipped for unauthenticated callers, in app-service-admin-only mode,
            // and for a desktop-only editor without a fixture. In those cases snapshot stays null
            // unless the caller passed one.
            bool policyConsulted = identity?.IsAuthenticated == true && !IsAppServiceAdminOnly
                && !(DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled && PermissionFixture.Value == null);
            // A snapshot passed in by the caller is kept, so all capabilities in one call are
            // judged on the same policy.
            snapshot ??= policyConsulted ? GetPermissionSnapshot() : null;
            return PermissionCapabilities.For(kind).Where(capability => CanCapabilityForIdentity(identity, kind, resourceId, capability, snapshot)).ToList();
        }

        /// <summary>What the policy gives a user with the given groups on one resource; Server.Administer gives every capability.</summary>
        internal static PermissionInspectResponse InspectPermissions(PermissionInspectRequest request)
        {
            if (request?.User == null || request.Resource == null)
                throw new ArgumentException("Select a user and a resource.");
            PermissionSnapshot snapshot = GetPermissionSnapshot();
            // Missing groups are treated as no groups.
            var subject = new PermissionSubject { UserRef = request.User, GroupRefs = request.Groups ?? new List<PermissionPrincipalRef>() };
            // The resource is always placed on the snapshot's server, and a null id becomes empty.
            var resource = new PermissionResourceRef { ServerId = snapshot.ServerId, Kind = request.Resource.Kind, ResourceId = request.Resource.ResourceId ?? string.Empty };
            bool access = PermissionEvaluator.Evaluate(snapshot, subject, ServerResource(snapshot.ServerId), "Server.Access").Allowed;
            bool administrator = PermissionEvaluator.Evaluate(snapshot, subject, ServerResource(snapshot.ServerId), "Server.Administer").Allowed;
            // Without Server.Access the list is empty. With Server.Administer every capability of
            // the kind is listed. Otherwise each capability is evaluated on the requested
            // resource.
            return new PermissionInspectResponse
            {
                Resource = resource,
                HasServerAccess = access,
                AllowedCapabilities = PermissionCapabilities.For(resource.Kind)
                    .Where(capability => capability == "Server.Access" ? access : access && (administrator || PermissionEvaluator.Evaluate(snapshot, subject, resource, capability).Allowed))
                    .ToList()
            };
        }
    }
}
