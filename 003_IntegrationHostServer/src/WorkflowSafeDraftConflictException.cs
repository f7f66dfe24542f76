/*
 * Raised when the workflow no longer matches the draft's original.
 */
using System;

namespace IntegrationHost.Server;

sealed class WorkflowSafeDraftConflictException : Exception
{
    public WorkflowSafeDraftConflictException() : base("The workflow or protected draft has changed. Reload before continuing.")
    {
    }
}
