/*
 * A data holder with no logic, whose string properties start as empty strings rather than null.
 */
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    public sealed class WorkflowPatternSaveRequest
    {
        public string WorkflowPatternJson { get; set; } = string.Empty;
        public string BaseWorkflowPatternJson { get; set; } = string.Empty;
        /// <summary>
        /// This is the only member left unset by default, and it holds parsed JSON rather than raw
        /// text.
        /// </summary>
        public JToken? ProposedWorkflowRevision { get; set; }
        public string Comment { get; set; } = string.Empty;
        public bool PreserveImportedRevision { get; set; }
        public bool RestartIfRunning { get; set; }
    }
}
