/*
 * Copies and compares inspection results as a whole. Both go through the JSON form the page
 * channel carries, so every serialized member of the nested summaries takes part and a copy
 * shares no object or array with its source.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    public static class WorkflowDesignerMcpReadOnlySemantics
    {
        private static readonly JsonSerializerSettings CopySettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

        /// <summary>A deep copy; null stays null.</summary>
        public static WorkflowDesignerMcpInspectionResult Clone(WorkflowDesignerMcpInspectionResult source) => source == null
            ? null
            : JsonConvert.DeserializeObject<WorkflowDesignerMcpInspectionResult>(JsonConvert.SerializeObject(source, Formatting.None, CopySettings), CopySettings);

        /// <summary>Two nulls are equal; otherwise every serialized member must match, arrays in order.</summary>
        public static bool InspectionEquals(WorkflowDesignerMcpInspectionResult first, WorkflowDesignerMcpInspectionResult second) =>
            first == null || second == null
                ? ReferenceEquals(first, second)
                : JToken.DeepEquals(JToken.FromObject(first), JToken.FromObject(second));
    }
}
