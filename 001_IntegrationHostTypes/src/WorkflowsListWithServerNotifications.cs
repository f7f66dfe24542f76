/*
 * Carries a serializable list of workflows, along with a flag saying whether a critical server
 * notification exists.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    [System.Serializable]
    [JsonObject]
    public class WorkflowsListWithServerNotifications
    {
        public IEnumerable<Workflow> Workflows { get; set; }
        public bool HasCriticalServerNotification { get; set; }
    }
}
