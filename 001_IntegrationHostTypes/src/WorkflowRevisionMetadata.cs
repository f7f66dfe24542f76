/*
 * Computes a stable SHA-256 hash of a workflow's pattern, and builds, audits and compares
 * hash-chained revision proofs. ComputeContentHash projects the document, sorts Settings by ID
 * behind the pinned first entry, drops one receiver timestamp and hashes canonical JSON. Create
 * links a new proof to a validated base proof, whose own node and up to 128 older nodes form the
 * new ancestry. GetValidProof rechecks every node ID and parent link, and Validate adds the
 * content hash check. Compare and SameBase work only on proofs that pass these checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Types
{
    public static class WorkflowRevisionMetadata
    {
        public const string PropertyName = "WorkflowRevision";
        /// <summary>
        /// Caps the stored ancestry: Create stops copying at this count and GetValidProof rejects
        /// longer arrays, so the oldest revisions drop off and HistoryTruncated becomes true.
        /// </summary>
        private const int MaximumAncestors = 128;
        /// <summary>
        /// Prefixed to the text hashed for revision IDs, while the content domain prefixes content
        /// hashes, so the two kinds of hash never share an input even for equal payloads.
        /// </summary>
        private const string RevisionDomain = "IntegrationSoup.WorkflowRevision.v1";
        private const string ContentDomain = "IntegrationSoup.WorkflowContent.v1";
        /// <summary>
        /// These are exact property sets. HasOnlyProperties demands every listed key and nothing
        /// else, so a proof or ancestor node with an extra or missing key is rejected.
        /// </summary>
        private static readonly string[] MetadataProperties = { "SchemaVersion", "LineageId", "Id", "ParentId", "ContentHash", "ModifiedUtc", "Ancestors", "HistoryTruncated" };
        private static readonly string[] NodeProperties = { "Id", "ParentId", "ContentHash" };

        public static string ComputeContentHash(JObject document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // Hashes the projected form rather than the raw document. An absent or non-array
            // WorkflowPattern is an argument error.
            JArray pattern = WorkflowRevisionFileProjection.BuildFileProjection(document)["WorkflowPattern"] as JArray;
            if (pattern == null) throw new ArgumentException("WorkflowPattern must be an array.", nameof(document));
            // Works on a copy, so the reordering and the LastModified removal below never alter
            // the caller's document.
            JArray working = (JArray)pattern.DeepClone();
            // Cross-process reorders may persist equal Order values without changing
            // the stable Setting IDs. The pinned trigger and all Setting properties
            // still participate in the content hash.
            if (HasUniqueSettingIds(working)) working = new JArray(working.Take(1).Concat(working.Skip(1).OrderBy(setting => Guid.Parse(ReadString((JObject)setting, "Id")).ToString("D"), StringComparer.Ordinal)));
            JObject trigger = working.FirstOrDefault() as JObject;
            // When the first entry's $type names one of the listed receiver settings, its
            // LastModified value is excluded, so a change to that timestamp alone keeps the hash.
            // An empty pattern gives a null trigger, and this step is skipped.
            if (IsKnownReceiver(ReadString(trigger, "$type"))) trigger.Remove("LastModified");
            using (StringWriter buffer = new StringWriter(CultureInfo.InvariantCulture))
            using (JsonTextWriter writer = new JsonTextWriter(buffer))
            {
                writer.Culture = CultureInfo.InvariantCulture;
                writer.Formatting = Formatting.None;
                // Dates are written in UTC with the invariant culture, so the same content hashes
                // the same on any machine culture or time zone.
                writer.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
                WriteCanonical(writer, working);
                writer.Flush();
                // The content domain and a newline prefix the canonical JSON before hashing, which
                // gives a 64-character lowercase hex string.
                return Hash(ContentDomain + "\n" + buffer);
            }
        }

        /// <summary>
        /// Returns a copy of the proof only when its chain is valid, the pattern's first entry has
        /// workflowId as its ID, and its ContentHash equals the recomputed hash. Otherwise it
        /// returns null.
        /// </summary>
        public static JObject Validate(Guid workflowId, JObject projectedDocument, JToken metadata)
        {
            JObject proof = GetValidProof(workflowId, metadata);
            if (proof == null || projectedDocument == null) return null;
            JArray pattern = projectedDocument["WorkflowPattern"] as JArray;
            // Unique IDs guarantee that pattern[0] is an object with a parsable ID, so the cast
            // and Guid.Parse here cannot throw.
            if (pattern == null || !HasUniqueSettingIds(pattern) || Guid.Parse(ReadString((JObject)pattern[0], "Id")) != workflowId) return null;
            return string.Equals(ReadString(proof, "ContentHash"), ComputeContentHash(projectedDocument), StringComparison.Ordinal) ? proof : null;
        }

        /// <summary>
        /// Returns false for an empty array, a non-object entry, a missing, unparsable or empty ID,
        /// or a repeated ID. IDs are compared as parsed Guids, so two casings of one ID count as
        /// duplicates.
        /// </summary>
        private static bool HasUniqueSettingIds(JArray pattern)
        {
            if (pattern.Count == 0) return false;
            HashSet<Guid> seen = new HashSet<Guid>();
            foreach (JToken item in pattern)
            {
                Guid id;
                JObject setting = item as JObject;
                if (setting == null || !Guid.TryParse(ReadString(setting, "Id"), out id) || id == Guid.Empty || !seen.Add(id)) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the next proof in a chain. A null or invalid base starts a new lineage with an
        /// empty parent and no ancestors.
        /// </summary>
        public static JObject Create(Guid workflowId, string contentHash, JToken validatedBase, DateTime modifiedUtc)
        {
            if (workflowId == Guid.Empty) throw new ArgumentException("A workflow ID is required.", nameof(workflowId));
            if (!IsHash(contentHash)) throw new ArgumentException("A canonical content hash is required.", nameof(contentHash));
            JObject baseProof = GetValidProof(workflowId, validatedBase);
            // Unchanged content returns the validated base as is, so saving identical content adds
            // no revision, and the UTC check below is never reached in that case.
            if (baseProof != null && ReadString(baseProof, "ContentHash") == contentHash) return baseProof;
            if (modifiedUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("The modification date must be UTC.", nameof(modifiedUtc));
            // A child keeps its base's lineage. Its ID is computed from that lineage and the base
            // ID, which ties it into the chain.
            Guid lineageId = baseProof == null ? Guid.NewGuid() : Guid.Parse(ReadString(baseProof, "LineageId"));
            string parent = baseProof == null ? string.Empty : ReadString(baseProof, "Id");
            JArray ancestors = new JArray();
            if (baseProof != null)
            {
                // The base itself becomes the newest ancestor node, cut down to the three node
                // fields. Its own ancestors follow it, newest first.
                ancestors.Add(new JObject
                {
                    ["Id"] = parent,
                    ["ParentId"] = ReadString(baseProof, "ParentId"),
                    ["ContentHash"] = ReadString(baseProof, "ContentHash")
                });
                foreach (JToken item in (JArray)baseProof["Ancestors"])
                {
                    // The cap counts the base node too, so a base holding 128 ancestors passes on
                    // only its 127 newest, and the oldest is dropped.
                    if (ancestors.Count == MaximumAncestors) break;
                    ancestors.Add(item.DeepClone());
                }
            }
            // The parent of the oldest kept node shows how far history reaches. A root base gives
            // ancestors [base] with an empty ParentId, so HistoryTruncated is false. Once a node
            // has been dropped, that parent is a hash and the flag becomes true.
            string oldestParent = ancestors.Count == 0 ? parent : ReadString((JObject)ancestors[ancestors.Count - 1], "ParentId");
            return new JObject
            {
                ["SchemaVersion"] = 1,
                ["LineageId"] = lineageId.ToString("D"),
                ["Id"] = ComputeId(workflowId, lineageId, parent, contentHash),
                ["ParentId"] = parent,
                ["ContentHash"] = contentHash,
                ["ModifiedUtc"] = modifiedUtc.ToString("o", CultureInfo.InvariantCulture),
                ["Ancestors"] = ancestors,
                ["HistoryTruncated"] = !string.IsNullOrEmpty(oldestParent)
            };
        }

        /// <summary>
        /// Two missing or JSON-null tokens both mean a root and match. Otherwise both must be
        /// objects with equal Id, ContentHash and LineageId, with the lineage compared ignoring
        /// case. Only the left side's format is checked, but the equality tests carry it to the
        /// right side.
        /// </summary>
        public static bool SameBase(JToken left, JToken right)
        {
            bool leftRoot = left == null || left.Type == JTokenType.Null;
            bool rightRoot = right == null || right.Type == JTokenType.Null;
            if (leftRoot || rightRoot) return leftRoot && rightRoot;
            JObject leftProof = left as JObject;
            JObject rightProof = right as JObject;
            return leftProof != null && rightProof != null &&
                IsHash(ReadString(leftProof, "Id")) && IsHash(ReadString(leftProof, "ContentHash")) &&
                !string.IsNullOrEmpty(ReadString(leftProof, "LineageId")) &&
                string.Equals(ReadString(leftProof, "Id"), ReadString(rightProof, "Id"), StringComparison.Ordinal) &&
                string.Equals(ReadString(leftProof, "ContentHash"), ReadString(rightProof, "ContentHash"), StringComparison.Ordinal) &&
                string.Equals(ReadString(leftProof, "LineageId"), ReadString(rightProof, "LineageId"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both sides are fully validated first. An invalid side or differing lineages give
        /// "Unknown".
        /// </summary>
        public static string Compare(Guid workflowId, JObject leftDocument, JToken left, JObject rightDocument, JToken right)
        {
            JObject leftValid = Validate(workflowId, leftDocument, left);
            JObject rightValid = Validate(workflowId, rightDocument, right);
            if (leftValid == null || rightValid == null || !string.Equals(ReadString(leftValid, "LineageId"), ReadString(rightValid, "LineageId"), StringComparison.OrdinalIgnoreCase)) return "Unknown";
            if (ReadString(leftValid, "Id") == ReadString(rightValid, "Id")) return "Same";
            HashSet<string> leftPath = KnownPath(leftValid);
            HashSet<string> rightPath = KnownPath(rightValid);
            // Each path is a proof's own ID plus its ancestor IDs. If left's path holds right's
            // ID, right is an ancestor and left is "Newer"; the reverse gives "Older". Shared
            // nodes with neither side on the other's path give "Diverged", and paths with nothing
            // in common, as after truncation, stay "Unknown".
            if (leftPath.Contains(ReadString(rightValid, "Id"))) return "Newer";
            if (rightPath.Contains(ReadString(leftValid, "Id"))) return "Older";
            return leftPath.Overlaps(rightPath) ? "Diverged" : "Unknown";
        }

        /// <summary>
        /// Returns null for anything that is not a well-formed, self-consistent proof for this
        /// workflow. Otherwise it returns a deep copy, so callers can change the result without
        /// touching the input.
        /// </summary>
        public static JObject GetValidProof(Guid workflowId, JToken metadata)
        {
            JObject proof = metadata as JObject;
            if (workflowId == Guid.Empty || !HasOnlyProperties(proof, MetadataProperties)) return null;
            JToken version = proof["SchemaVersion"];
            JToken isTruncated = proof["HistoryTruncated"];
            Guid lineageId;
            // SchemaVersion must be the integer 1, HistoryTruncated a real boolean, LineageId a
            // non-empty Guid in hyphenated "D" form, and ModifiedUtc a UTC time. The proof's own
            // ID must also recompute from its fields.
            if (version.Type != JTokenType.Integer || version.ToString(Formatting.None) != "1" || isTruncated.Type != JTokenType.Boolean || !Guid.TryParseExact(ReadString(proof, "LineageId"), "D", out lineageId) || lineageId == Guid.Empty || !GetModifiedUtc(proof).HasValue || !ValidNode(workflowId, lineageId, proof)) return null;
            JArray ancestors = proof["Ancestors"] as JArray;
            if (ancestors == null || ancestors.Count > MaximumAncestors) return null;
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal) { ReadString(proof, "Id") };
            string expectedParent = ReadString(proof, "ParentId");
            foreach (JToken item in ancestors)
            {
                JObject node = item as JObject;
                // Walks the ancestors newest first. Each node's ID must equal the ParentId
                // expected from the node before it, must recompute under the same workflow and
                // lineage, and may not repeat an ID already seen, which rejects loops.
                if (!HasOnlyProperties(node, NodeProperties) || !ValidNode(workflowId, lineageId, node) || ReadString(node, "Id") != expectedParent || !seen.Add(ReadString(node, "Id"))) return null;
                expectedParent = ReadString(node, "ParentId");
            }
            // After the walk, expectedParent holds the oldest node's parent. It must be empty
            // exactly when HistoryTruncated is false, and when it is non-empty it may not point
            // back to a node already in the chain.
            if (!string.IsNullOrEmpty(expectedParent) != isTruncated.Value<bool>() || (!string.IsNullOrEmpty(expectedParent) && seen.Contains(expectedParent))) return null;
            return (JObject)proof.DeepClone();
        }

        /// <summary>
        /// Accepts a date token only when it is already UTC or has a zero offset. A string is
        /// accepted only when it ends in Z and matches the whole-second or fractional-second form.
        /// The length limit rejects long strings before parsing, and anything else yields null.
        /// </summary>
        public static DateTime? GetModifiedUtc(JToken validMeta)
        {
            JObject proof = validMeta as JObject;
            JToken token = proof == null ? null : proof["ModifiedUtc"];
            if (token == null) return null;
            if (token.Type == JTokenType.Date)
            {
                object value = ((JValue)token).Value;
                if (value is DateTime)
                {
                    DateTime dateTime = (DateTime)value;
                    return dateTime.Kind == DateTimeKind.Utc ? dateTime : (DateTime?)null;
                }
                if (value is DateTimeOffset)
                {
                    DateTimeOffset offset = (DateTimeOffset)value;
                    return offset.Offset == TimeSpan.Zero ? offset.UtcDateTime : (DateTime?)null;
                }
                return null;
            }
            string raw = ReadString(proof, "ModifiedUtc");
            if (raw == null || raw.Length > 40 || !raw.EndsWith("Z", StringComparison.Ordinal)) return null;
            DateTime value2;
            return DateTime.TryParseExact(raw, new[] { "yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'" }, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value2) ? value2 : (DateTime?)null;
        }

        public static string GetId(JToken validMeta)
        {
            // Reads Id without checks. A non-object input or a non-string Id gives null.
            return ReadString(validMeta as JObject, "Id");
        }

        private static bool ValidNode(Guid workflowId, Guid lineageId, JObject node)
        {
            string id = ReadString(node, "Id");
            string parent = ReadString(node, "ParentId");
            string content = ReadString(node, "ContentHash");
            // An empty ParentId marks a root, and any other parent must be a hash. The ID must
            // equal ComputeId over these exact fields, so editing any one field invalidates the
            // node.
            return IsHash(id) && parent != null && (parent.Length == 0 || IsHash(parent)) && IsHash(content) && id == ComputeId(workflowId, lineageId, parent, content);
        }

        private static HashSet<string> KnownPath(JObject proof)
        {
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal) { ReadString(proof, "Id") };
            // The cast relies on a proof that passed GetValidProof, where Ancestors is an array of
            // objects.
            foreach (JObject item in (JArray)proof["Ancestors"]) ids.Add(ReadString(item, "Id"));
            return ids;
        }

        private static bool HasOnlyProperties(JObject value, string[] names)
        {
            // Equal counts plus every required name present means there are no extra properties.
            // Names match case-sensitively.
            return value != null && value.Count == names.Length && names.All(name => value.Property(name, StringComparison.Ordinal) != null);
        }

        private static string ReadString(JObject value, string name)
        {
            JToken token = value == null ? null : value[name];
            // Non-string tokens read as null, so a number or boolean where a string is expected
            // fails every check that uses it.
            return token == null || token.Type != JTokenType.String ? null : token.Value<string>();
        }

        private static bool IsHash(string value)
        {
            // Matches the 64 lowercase hex characters that Hash produces. Uppercase hex is
            // rejected.
            return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// Returns true only when the type name before the first comma is one of the listed
        /// receivers under the fixed prefix, and the assembly part names the expected assembly with
        /// no version or version 1.0.0.0. Unparsable assembly text yields false.
        /// </summary>
        private static bool IsKnownReceiver(string raw)
        {
            if (raw == null) return false;
            int comma = raw.IndexOf(',');
            if (comma < 0) return false;
            string type = raw.Substring(0, comma).Trim();
            string prefix = "DravaZo.Functions.Settings.Receivers.";
            if (!new[] { "MLLPReceiverSetting", "HttpReceiverSetting", "DirectoryScanReceiverSetting", "DatabaseReceiverSetting", "TimerReceiverSetting", "DicomReceiverSetting", "AzureServiceBusReceiverSetting", "WebServiceReceiverSetting" }.Any(name => type == prefix + name)) return false;
            try
            {
                AssemblyName assembly = new AssemblyName(raw.Substring(comma + 1).Trim());
                return assembly.Name == "DravaZoWorkflow" && (assembly.Version == null || assembly.Version == new Version(1, 0, 0, 0));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FileLoadException) { return false; }
        }

        private static string ComputeId(Guid workflowId, Guid lineageId, string parent, string content)
        {
            // The fields are joined with newlines after the revision domain, so the ID commits to
            // workflow, lineage, parent and content together.
            return Hash(RevisionDomain + "\n" + workflowId.ToString("D") + "\n" + lineageId.ToString("D") + "\n" + parent + "\n" + content);
        }

        private static string Hash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                // Two lowercase hex digits per byte give 64 characters for the 32-byte digest.
                foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Writes object properties sorted by ordinal name and keeps array order, so the key order
        /// of the source JSON never changes the hash. Leaf values use the writer's culture and UTC
        /// settings.
        /// </summary>
        private static void WriteCanonical(JsonWriter writer, JToken token)
        {
            JObject obj = token as JObject;
            if (obj != null)
            {
                writer.WriteStartObject();
                foreach (JProperty property in obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                return;
            }
            JArray array = token as JArray;
            if (array != null)
            {
                writer.WriteStartArray();
                foreach (JToken item in array) WriteCanonical(writer, item);
                writer.WriteEndArray();
                return;
            }
            token.WriteTo(writer);
        }
    }
}
