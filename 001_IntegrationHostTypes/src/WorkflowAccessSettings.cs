/*
 * Defines a workflow's access settings as a workflow id, a non-administrator editing flag and a
 * list of principal grants. The save request carries only the grants, and both lists start empty.
 */
using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    public sealed class WorkflowAccessSettings
    {
        public Guid WorkflowId { get; set; }
        public bool AllowWorkflowEditingByNonAdministrators { get; set; }
        public List<ExternalPrincipalInfo> Grants { get; set; } = new List<ExternalPrincipalInfo>();
    }

    public sealed class WorkflowAccessSaveRequest
    {
        public List<ExternalPrincipalInfo> Grants { get; set; } = new List<ExternalPrincipalInfo>();
    }
}
