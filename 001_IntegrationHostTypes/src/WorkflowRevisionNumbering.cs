/*
 * Derives a workflow's revision number from its validated revision proof. It uses the ancestor
 * count when history is complete and a stored number otherwise. Resolve handles a saved document,
 * ForEdit computes the number for the proof an edit produces, and Read and Write handle the stored
 * property.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    public static class WorkflowRevisionNumbering
    {
        public const string PropertyName = "RevisionNumber";

        public static long? Read(JObject document)
        {
            long value;
            JToken number = document == null ? null : document[PropertyName];
            // Only an integer token that fits in a long counts. A string, a float or an
            // out-of-range number gives null.
            return number == null || number.Type != JTokenType.Integer || !long.TryParse(number.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? (long?)null : value;
        }

        public static long? Resolve(Guid workflowId, JObject document)
        {
            if (document == null) return null;
            JToken proof = WorkflowRevisionMetadata.Validate(workflowId, document, document["WorkflowRevision"]);
            return ResolveProof(workflowId, proof, Read(document));
        }

        public static long? ResolveProof(Guid workflowId, JToken contentValidatedProof, long? supplied)
        {
            // Callers must first validate the current-shape WorkflowPattern body
            // hash. This method only understands the audited proof's logical shape.
            JObject proof = WorkflowRevisionMetadata.GetValidProof(workflowId, contentValidatedProof);
            if (proof == null) return null;
            // With full history the number is the ancestor count plus one, so three ancestors give
            // 4. A truncated chain has lost at least one older revision, so a supplied number is
            // kept only if it is at least ancestors plus two, for example 130 with 128 ancestors.
            long minimum = ((JArray)proof["Ancestors"]).Count + 1L;
            return !proof["HistoryTruncated"].Value<bool>() ? minimum : supplied.HasValue && supplied.Value >= minimum + 1L ? supplied : (long?)null;
        }

        public static long? ForEdit(Guid workflowId, JToken contentValidatedBase, long? baseNumber, JToken nextProof)
        {
            JObject next = WorkflowRevisionMetadata.GetValidProof(workflowId, nextProof);
            if (next == null) return null;
            if (!next["HistoryTruncated"].Value<bool>())
            {
                return ((JArray)next["Ancestors"]).Count + 1L;
            }
            JObject baseProof = WorkflowRevisionMetadata.GetValidProof(workflowId, contentValidatedBase);
            long? baseCount = ResolveProof(workflowId, baseProof, baseNumber);
            // A matching base means Create returned the base proof unchanged, so the number stays
            // the same.
            if (WorkflowRevisionMetadata.SameBase(baseProof, next)) return baseCount;
            // Never assume that a global write count is one away. Compare the
            // still-known ancestry, then require adjacency to the validated base.
            if (baseProof == null || next["LineageId"].Value<string>() != baseProof["LineageId"].Value<string>() || next["ParentId"].Value<string>() != WorkflowRevisionMetadata.GetId(baseProof) || !baseCount.HasValue || baseCount.Value == long.MaxValue) return null;
            // The checks above show the next proof is the base's direct child, so it is numbered
            // one past the base.
            return baseCount.Value + 1L;
        }

        public static void Write(JObject document, long? number)
        {
            // Removing first means a null number leaves no property behind.
            document.Remove(PropertyName);
            if (number.HasValue) document[PropertyName] = number.Value;
        }
    }
}
