/*
 * Raised by the host when a workflow save or publish cannot go ahead: the live workflow is no longer
 * at the revision the change was made against, the workflow is running, or another protected
 * publish of the workflow is already in progress.
 */
using System;

namespace IntegrationHost.Server;

sealed class WorkflowDesignerRevisionConflictException : Exception
{
    public WorkflowDesignerRevisionConflictException() : base("The workflow has changed since it was opened. Reload before continuing.")
    {
    }
}

sealed class WorkflowDesignerRunningConflictException : Exception
{
    public WorkflowDesignerRunningConflictException() : base("Stop the workflow before replacing it.")
    {
    }
}

sealed class WorkflowDesignerDraftScopeConflictException : Exception
{
    public WorkflowDesignerDraftScopeConflictException() : base("Another protected draft of this workflow is being published.")
    {
    }
}
