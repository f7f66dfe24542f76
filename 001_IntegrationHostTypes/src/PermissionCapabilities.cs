/*
 * The capability ids a role can hold, each with the resource kinds it applies to, and the roles a
 * new policy starts with. Server.Access is admission: the policy grants it through
 * ServerAccessGrants, never through a role.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IntegrationHost.Types
{
    public static class PermissionCapabilities
    {
        /// <summary>
        /// Every capability of one kind references this same shared array instance.
        /// </summary>
        static readonly PermissionResourceKind[] ServerKind = { PermissionResourceKind.Server };
        static readonly PermissionResourceKind[] WorkflowKind = { PermissionResourceKind.Workflow };
        static readonly PermissionResourceKind[] TableKinds = { PermissionResourceKind.LookupTable, PermissionResourceKind.DataTable };

        /// <summary>
        /// The ordinal comparer makes ids case-sensitive, so "server.access" finds no entry and
        /// AppliesTo returns false for it.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, PermissionResourceKind[]> All = new Dictionary<string, PermissionResourceKind[]>(StringComparer.Ordinal)
        {
            ["Server.Access"] = ServerKind,
            ["Server.Administer"] = ServerKind,
            ["Permissions.Manage"] = ServerKind,
            ["Mcp.Use"] = ServerKind,
            ["Workflow.Status.View"] = WorkflowKind,
            ["Workflow.History.View"] = WorkflowKind,
            ["Workflow.Documentation.View"] = WorkflowKind,
            ["Workflow.Definition.View"] = WorkflowKind,
            ["Workflow.Payload.View"] = WorkflowKind,
            ["Workflow.Payload.Export"] = WorkflowKind,
            ["Workflow.Operate"] = WorkflowKind,
            ["Workflow.Reprocess"] = WorkflowKind,
            ["Workflow.Edit"] = WorkflowKind,
            ["Workflow.Schedule.Edit"] = WorkflowKind,
            ["Workflow.Trace.Simulate"] = WorkflowKind,
            ["Workflow.Publish"] = WorkflowKind,
            ["DataTables.View"] = TableKinds
        };

        /// <summary>False for an unknown capability id (ordinal match).</summary>
        public static bool AppliesTo(string capabilityId, PermissionResourceKind kind)
            => capabilityId != null && All.TryGetValue(capabilityId, out var kinds) && kinds.Contains(kind);

        /// <summary>
        /// Collects every id whose kinds include kind: twelve Workflow ids for Workflow, four for
        /// Server including Server.Access, and only DataTables.View for LookupTable or DataTable.
        /// </summary>
        public static List<string> For(PermissionResourceKind kind)
            => All.Where(item => item.Value.Contains(kind)).Select(item => item.Key).ToList();
    }

    public static class PermissionRolePresets
    {
        /// <summary>
        /// Builds four roles bound to serverId, each tier adding to the one below: viewer 5 ids,
        /// operator 7, editor 12, and administrator 16, every capability but Server.Access.
        /// </summary>
        public static List<PermissionRole> Create(string serverId)
        {
            // Viewer ids: the four workflow view capabilities and DataTables.View.
            string[] view = { "Workflow.Status.View", "Workflow.History.View", "Workflow.Documentation.View", "Workflow.Definition.View", "DataTables.View" };
            string[] operate = view.Concat(new[] { "Workflow.Operate", "Workflow.Reprocess" }).ToArray();
            // Editor adds five capabilities to operator but not Workflow.Payload.Export, which
            // only administrator holds among the presets.
            string[] edit = operate.Concat(new[] { "Workflow.Payload.View", "Workflow.Edit", "Workflow.Schedule.Edit", "Workflow.Trace.Simulate", "Workflow.Publish" }).ToArray();
            // Each role gets the caller's serverId and its own list, copied by ToList, so changing
            // one role's ids leaves the others untouched.
            PermissionRole Role(string id, string name, IEnumerable<string> capabilities) => new PermissionRole { Id = id, ServerId = serverId, Name = name, CapabilityIds = capabilities.ToList() };
            return new List<PermissionRole>
            {
                Role("administrator", "Administrator", PermissionCapabilities.All.Keys.Where(id => id != "Server.Access")),
                Role("editor", "Workflow editor", edit),
                Role("operator", "Workflow operator", operate),
                Role("viewer", "Viewer", view)
            };
        }
    }
}
