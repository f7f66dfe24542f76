/*
 * Carries a hosted workflow's id, name and running flag, with its revision as raw JSON and its
 * file metadata read and written through WorkflowMetadataJsonConverter.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    /// <summary>A workflow as the host lists it.</summary>
    [Serializable]
    [JsonObject]
    public class Workflow
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsRunning { get; set; }
        public JToken WorkflowRevision { get; set; }
        [JsonConverter(typeof(WorkflowMetadataJsonConverter))]
        public JObject WorkflowFileMetadata { get; set; }
    }
}
