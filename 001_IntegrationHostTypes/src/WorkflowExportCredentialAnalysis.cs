using System;
using System.Collections.Generic;

namespace IntegrationHost.Types
{
    /// <summary>One field of one activity that holds, or may hold, a credential.</summary>
    public sealed class WorkflowExportCredentialFinding
    {
        public WorkflowExportCredentialFinding(Guid activityId, string field, WorkflowExportCredentialReason reason)
        {
            ActivityId = activityId;
            Field = field;
            Reason = reason;
        }

        public Guid ActivityId { get; }
        public string Field { get; }
        public WorkflowExportCredentialReason Reason { get; }
    }

    /// <summary>Stored credentials found in a workflow export, and content that could not be checked.</summary>
    public sealed class WorkflowExportCredentialAnalysis
    {
        public WorkflowExportCredentialAnalysis(List<WorkflowExportCredentialFinding> storedCredentials, List<WorkflowExportCredentialFinding> uncheckedContent)
        {
            StoredCredentials = storedCredentials.AsReadOnly();
            UncheckedContent = uncheckedContent.AsReadOnly();
        }

        public IReadOnlyList<WorkflowExportCredentialFinding> StoredCredentials { get; }
        public IReadOnlyList<WorkflowExportCredentialFinding> UncheckedContent { get; }
        public bool ContainsStoredCredentials => StoredCredentials.Count > 0;
        public bool HasUncheckedContent => UncheckedContent.Count > 0;
    }

    public sealed class WorkflowExportCredentialOptions
    {
        /// <summary>Names of the global variables on the server; a referenced variable not found here is reported as unconfirmed.</summary>
        public IEnumerable<string> GlobalVariableNames { get; set; }
        /// <summary>Takes an activity id and a custom parameter name and returns its purpose ("Secret", "ConnectionString", "Text" ...).</summary>
        public Func<Guid, string, string> CustomParameterPurpose { get; set; }
    }
}
