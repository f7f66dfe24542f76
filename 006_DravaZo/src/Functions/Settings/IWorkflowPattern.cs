/*
 * Workflow pattern name with a last-modified timestamp.
 */
using System;

namespace DravaZo.Functions.Settings
{
    public interface IWorkflowPattern
    {
        string WorkflowPatternName { get; set; }
        DateTime LastModified { get; set; }
    }
}
