/*
 * A timed run of a workflow; the schedule belongs to the workflow named by WorkflowId.
 */
using System;

using Newtonsoft.Json;

namespace IntegrationHost.Types
{
    [Serializable]
    [JsonObject]
    public class Schedule
    {
        public Guid WorkflowId { get; set; }
    }
}
