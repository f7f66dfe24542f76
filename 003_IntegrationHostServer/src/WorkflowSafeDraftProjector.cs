/*
 * Turns a stored workflow JSON document into a flat list of editable nodes and applies a small set
 * of change operations to the draft copy. Project, Apply and Reconstruct all parse through
 * ReadGraph, which validates the document and builds a node tree from the WorkflowPattern array
 * and its Activities id lists. Node ids given to clients are HMAC tokens over the record's
 * identifiers and revisions, so a change to any of them makes older tokens stop matching. Apply
 * edits the candidate and ValidateDelta then lets it differ from the original only in allowlisted
 * properties. Reconstruct copies those differences onto the current workflow, but only while that
 * workflow still equals the original.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.Types;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server;

/// <summary>Projects the current working workflow document into an allowlisted draft and applies only opaque, server-validated structural changes.</summary>
static class WorkflowSafeDraftProjector
{
    /// <summary>
    /// Checked in characters by Parse before any JSON is read.
    /// </summary>
    internal const int MaximumDocumentLength = 16 * 1024 * 1024;
    /// <summary>
    /// Compared against the $type text before its first comma. Only these two types get port and
    /// keep-open settings, and only the sender type gets a timeout.
    /// </summary>
    private const string ReceiverType = "DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting";
    private const string SenderType = "DravaZo.Functions.Settings.Senders.MLLPSenderSetting";

    /// <summary>
    /// Lists nodes in ReadGraph's depth-first order from the root. ReadInteger returns null for a
    /// stored port or timeout that is missing, non-integer or out of range, so such a value shows
    /// as unset instead of failing the projection.
    /// </summary>
    internal static WorkflowSafeDraftResponse Project(WorkflowSafeDraftRecord record)
    {
        var graph = ReadGraph(record.CandidateJson, record.WorkflowId);
        var response = new WorkflowSafeDraftResponse
        {
            WorkflowId = record.WorkflowId,
            ServerId = record.ServerId,
            DraftId = record.DraftId,
            BaseRevision = record.BaseRevision,
            DraftRevision = record.Revision,
            HasChanges = !JToken.DeepEquals(Parse(record.OriginalJson), graph.Document)
        };
        foreach (var node in graph.OrderedNodes)
        {
            var mllp = IsMllp(node);
            response.Nodes.Add(new WorkflowSafeDraftNode
            {
                NodeId = Token(record, node),
                ParentNodeId = node.Parent is null ? string.Empty : Token(record, node.Parent),
                KindLabel = KindLabel(node),
                Enabled = !ReadBoolean(node.Value, "Disabled", false),
                CanSetEnabled = !ReadBoolean(node.Value, "DisableNotAvailable", false),
                CanMove = node.Parent is not null,
                Order = node.Order,
                Port = mllp ? ReadInteger(node.Value, "Port", 1, 65535) : null,
                KeepConnectionOpen = mllp ? ReadBoolean(node.Value, "KeepConnectionOpen", false) : null,
                TimeoutSeconds = node.Type == SenderType ? ReadInteger(node.Value, "TimeoutSeconds", 0, 24 * 60 * 60) : null
            });
        }
        return response;
    }

    /// <summary>
    /// Needs 1 to 128 changes, and every node and anchor id must equal a token computed from the
    /// current record. All changes are applied in sequence to one in-memory graph, and any failure
    /// throws before a result is returned, so no partial edit is ever produced.
    /// </summary>
    internal static string Apply(WorkflowSafeDraftRecord record, IReadOnlyList<WorkflowSafeDraftChange> changes)
    {
        if (changes is null || changes.Count == 0 || changes.Count > 128)
        {
            throw Invalid();
        }
        var graph = ReadGraph(record.CandidateJson, record.WorkflowId);
        // Tokens include the node's fixed WorkflowPattern index, not its order among siblings, so
        // this map stays valid while moves reorder Activities.
        var byToken = graph.OrderedNodes.ToDictionary(node => Token(record, node), StringComparer.Ordinal);
        foreach (var change in changes)
        {
            // Enum.IsDefined rejects numeric operation values outside the enum.
            if (change is null || !Enum.IsDefined(change.Operation) || string.IsNullOrEmpty(change.NodeId) || !byToken.TryGetValue(change.NodeId, out var node))
            {
                throw Invalid();
            }
            switch (change.Operation)
            {
                case WorkflowSafeDraftOperation.SetEnabled:
                    // SetEnabled may carry only Enabled. Nodes flagged DisableNotAvailable cannot
                    // be toggled, which matches CanSetEnabled in Project.
                    if (change.Enabled is null || HasConfiguration(change) || !string.IsNullOrEmpty(change.AnchorNodeId) || ReadBoolean(node.Value, "DisableNotAvailable", false))
                    {
                        throw Invalid();
                    }
                    node.Value["Disabled"] = !change.Enabled.Value;
                    break;
                case WorkflowSafeDraftOperation.MoveBefore:
                case WorkflowSafeDraftOperation.MoveAfter:
                    // Moves are allowed only between siblings of one Activities array. The root,
                    // which has no parent, and a node anchored to itself are rejected.
                    if (change.Enabled is not null || HasConfiguration(change) || string.IsNullOrEmpty(change.AnchorNodeId) || !byToken.TryGetValue(change.AnchorNodeId, out var anchor) || ReferenceEquals(node, anchor) || node.Parent is null || !ReferenceEquals(node.Parent, anchor.Parent))
                    {
                        throw Invalid();
                    }
                    // Example: with [A,B,C], moving C before A removes C to give [A,B], finds A at
                    // index 0 and inserts there, giving [C,A,B]. MoveAfter A would insert at 1,
                    // giving [A,C,B]. The anchor index is looked up after the removal, so it is
                    // right whichever side the node started on.
                    var activities = (JArray)node.Parent.Value["Activities"];
                    // ReadGraph rejects a child listed twice, so Single finds exactly one entry.
                    var nodeReference = activities.Single(item => ReadId(item) == node.Id);
                    nodeReference.Remove();
                    var anchorIndex = activities.ToList().FindIndex(item => ReadId(item) == anchor.Id);
                    activities.Insert(change.Operation == WorkflowSafeDraftOperation.MoveBefore ? anchorIndex : anchorIndex + 1, nodeReference);
                    break;
                case WorkflowSafeDraftOperation.ConfigureMllp:
                    // At least one setting must be given. A null field leaves that property
                    // unchanged.
                    if (!IsMllp(node) || change.Enabled is not null || !string.IsNullOrEmpty(change.AnchorNodeId) || !HasConfiguration(change))
                    {
                        throw Invalid();
                    }
                    if (change.Port is not null)
                    {
                        if (change.Port is < 1 or > 65535)
                        {
                            throw Invalid();
                        }
                        node.Value["Port"] = change.Port.Value;
                    }
                    if (change.TimeoutSeconds is not null)
                    {
                        // A receiver cannot take a timeout. The allowed range is 0 to 86400
                        // seconds.
                        if (node.Type != SenderType || change.TimeoutSeconds is < 0 or > 24 * 60 * 60)
                        {
                            throw Invalid();
                        }
                        node.Value["TimeoutSeconds"] = change.TimeoutSeconds.Value;
                    }
                    if (change.KeepConnectionOpen is not null)
                    {
                        node.Value["KeepConnectionOpen"] = change.KeepConnectionOpen.Value;
                    }
                    break;
                default:
                    throw Invalid();
            }
        }
        // Reparsing the serialized result reruns every structural check, and ValidateDelta then
        // confirms that only allowlisted properties differ from the original.
        var candidate = graph.Document.ToString(Formatting.None);
        ReadGraph(candidate, record.WorkflowId);
        ValidateDelta(record.OriginalJson, candidate, record.WorkflowId);
        return candidate;
    }

    /// <summary>
    /// Throws a conflict when the current document is no longer deep-equal to the original, so any
    /// outside edit blocks the merge, even to a property a draft cannot touch. Because current
    /// equals original and the delta check keeps node ids identical, the Nodes lookups below always
    /// find each id. Each allowlisted property that differs between original and draft is copied
    /// onto current, or removed when the draft no longer has it.
    /// </summary>
    internal static string Reconstruct(WorkflowSafeDraftRecord record, string currentJson)
    {
        var original = ReadGraph(record.OriginalJson, record.WorkflowId);
        var savedDraft = ReadGraph(record.CandidateJson, record.WorkflowId);
        var current = ReadGraph(currentJson, record.WorkflowId);
        // Rechecks the stored candidate as well, so a candidate that breaks the delta rules is
        // never merged.
        ValidateDelta(record.OriginalJson, record.CandidateJson, record.WorkflowId);
        if (!JToken.DeepEquals(original.Document, current.Document))
        {
            throw new WorkflowSafeDraftConflictException();
        }
        foreach (var node in original.OrderedNodes)
        {
            var edited = savedDraft.Nodes[node.Id];
            var target = current.Nodes[node.Id];
            foreach (var property in AllowedProperties(node))
            {
                if (JToken.DeepEquals(node.Value[property], edited.Value[property]))
                {
                    continue;
                }
                if (edited.Value[property] is null)
                {
                    target.Value.Remove(property);
                }
                else
                {
                    // DeepClone keeps the current document from sharing tokens with the draft
                    // document.
                    target.Value[property] = edited.Value[property].DeepClone();
                }
            }
        }
        return current.Document.ToString(Formatting.None);
    }

    /// <summary>
    /// Runs the full parse and graph checks and discards the graph. Any failure throws
    /// InvalidDataException.
    /// </summary>
    internal static void ValidateDocument(string json, Guid workflowId) => ReadGraph(json, workflowId);

    /// <summary>
    /// Node ids and their WorkflowPattern indexes must match exactly. Activities may only be
    /// reordered. Allowlisted properties are then removed from clones of both documents, and
    /// everything else must be deep-equal. That includes root properties, $type and any added or
    /// deleted property.
    /// </summary>
    private static void ValidateDelta(string originalJson, string candidateJson, Guid workflowId)
    {
        var original = ReadGraph(originalJson, workflowId);
        var candidate = ReadGraph(candidateJson, workflowId);
        if (original.Nodes.Count != candidate.Nodes.Count)
        {
            throw Invalid();
        }
        var originalNormalized = (JObject)original.Document.DeepClone();
        var candidateNormalized = (JObject)candidate.Document.DeepClone();
        foreach (var originalNode in original.OrderedNodes)
        {
            if (!candidate.Nodes.TryGetValue(originalNode.Id, out var draftNode) || originalNode.Index != draftNode.Index)
            {
                throw Invalid();
            }
            var beforeNode = (JObject)originalNormalized["WorkflowPattern"][originalNode.Index];
            var afterNode = (JObject)candidateNormalized["WorkflowPattern"][originalNode.Index];
            foreach (var property in AllowedProperties(originalNode))
            {
                if (property == "Activities")
                {
                    var before = beforeNode[property] as JArray;
                    var after = afterNode[property] as JArray;
                    // Sorting both arrays compares their contents while ignoring order. For
                    // example, [A,B,C] and [C,A,B] pass, but [A,B,B] and [A,B,C] fail.
                    if (before is null || after is null || before.Count != after.Count || !JToken.DeepEquals(SortedReferences(before), SortedReferences(after)))
                    {
                        throw Invalid();
                    }
                }
                // These properties are removed only after Activities has been checked, so a
                // reorder does not count as a difference in the final comparison.
                beforeNode.Remove(property);
                afterNode.Remove(property);
            }
            // The flag is read from the original node, so a draft cannot clear it and then toggle
            // Disabled in the same edit.
            if (ReadBoolean(originalNode.Value, "DisableNotAvailable", false) && !JToken.DeepEquals(originalNode.Value["Disabled"], draftNode.Value["Disabled"]))
            {
                throw Invalid();
            }
            // An unchanged port or timeout is accepted even if out of range. A changed one must be
            // in range or absent.
            if (IsMllp(draftNode))
            {
                if (!JToken.DeepEquals(originalNode.Value["Port"], draftNode.Value["Port"]))
                {
                    ValidateOptionalInteger(draftNode.Value, "Port", 1, 65535);
                }
                if (draftNode.Type == SenderType && !JToken.DeepEquals(originalNode.Value["TimeoutSeconds"], draftNode.Value["TimeoutSeconds"]))
                {
                    ValidateOptionalInteger(draftNode.Value, "TimeoutSeconds", 0, 24 * 60 * 60);
                }
            }
        }
        if (!JToken.DeepEquals(originalNormalized, candidateNormalized))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// The allowlist is derived from the original node: Disabled always, Activities only when it is
    /// an array, and MLLP settings according to type.
    /// </summary>
    private static IEnumerable<string> AllowedProperties(Node node)
    {
        yield return "Disabled";
        if (node.Value["Activities"] is JArray)
        {
            yield return "Activities";
        }
        if (IsMllp(node))
        {
            yield return "Port";
            yield return "KeepConnectionOpen";
            if (node.Type == SenderType)
            {
                yield return "TimeoutSeconds";
            }
        }
    }

    /// <summary>
    /// Uses ordinal string order, which is the order the Activities comparison relies on.
    /// </summary>
    private static JArray SortedReferences(JArray items) => new(items.OrderBy(item => item.Value<string>(), StringComparer.Ordinal)
        .Select(item => item.DeepClone()));

    private static bool HasConfiguration(WorkflowSafeDraftChange change) =>
        change.Port is not null || change.KeepConnectionOpen is not null || change.TimeoutSeconds is not null;

    private static bool IsMllp(Node node) => node.Type is ReceiverType or SenderType;

    /// <summary>
    /// Nodes that are not MLLP are labelled only by whether they have a parent.
    /// </summary>
    private static string KindLabel(Node node) => node.Type switch
    {
        ReceiverType => "MLLP receiver",
        SenderType => "MLLP sender",
        _ when node.Parent is not null => "Activity",
        _ => "Receiver"
    };

    /// <summary>
    /// Each field is prefixed with its length, for example "18:safe-draft-node-v1", so field
    /// boundaries cannot shift: "ab"+"c" and "a"+"bc" give different input. TokenSecret must be
    /// valid base64 or FromBase64String throws. The result is "node:" followed by 64 lowercase hex
    /// characters.
    /// </summary>
    private static string Token(WorkflowSafeDraftRecord record, Node node)
    {
        var canonical = new[]
        {
            "safe-draft-node-v1",
            record.ServerId,
            record.OwnerKey,
            record.WorkflowId.ToString("D"),
            record.DraftId,
            record.BaseRevision,
            record.Revision.ToString(CultureInfo.InvariantCulture),
            node.Id.ToString("D"),
            "/WorkflowPattern/" + node.Index.ToString(CultureInfo.InvariantCulture)
        }.Select(value => value.Length.ToString(CultureInfo.InvariantCulture) + ":" + value).Aggregate(string.Concat);
        using var hmac = new HMACSHA256(Convert.FromBase64String(record.TokenSecret));
        return "node:" + Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Rejects blank input, oversize input, nesting deeper than 128 and duplicate property names.
    /// Dates are kept as strings, so values round-trip unchanged. Every JsonException becomes the
    /// shared InvalidDataException.
    /// </summary>
    private static JObject Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > MaximumDocumentLength)
        {
            throw Invalid();
        }
        try
        {
            using var textReader = new StringReader(json);
            using var reader = new JsonTextReader(textReader) { DateParseHandling = DateParseHandling.None, MaxDepth = 128 };
            var document = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            // Another token after the object, as in "{}{}", makes the document invalid.
            if (reader.Read())
            {
                throw Invalid();
            }
            return document;
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// WorkflowPattern must hold 1 to 4096 objects with unique GUID ids. The first entry is the
    /// root and must equal workflowId, and an optional WorkflowId property must match too. Each
    /// Activities entry names a child that gets exactly one parent and is never the root. Cycles
    /// and ancestor chains longer than 128 are rejected. Only nodes reachable from the root enter
    /// OrderedNodes.
    /// </summary>
    private static Graph ReadGraph(string json, Guid workflowId)
    {
        var document = Parse(json);
        if (workflowId == Guid.Empty || document["WorkflowPattern"] is not JArray nodes || nodes.Count == 0 || nodes.Count > 4096 || document["WorkflowId"] is not null && ReadId(document["WorkflowId"]) != workflowId)
        {
            throw Invalid();
        }
        var graph = new Graph { Document = document };
        for (var index = 0; index < nodes.Count; index++)
        {
            if (nodes[index] is not JObject value)
            {
                throw Invalid();
            }
            var id = ReadId(value["Id"]);
            if (graph.Nodes.ContainsKey(id))
            {
                throw Invalid();
            }
            // For a value such as "Ns.Type, Assembly", this keeps "Ns.Type". A missing or
            // non-string $type gives an empty string, so the node is treated as not MLLP.
            var type = value["$type"]?.Type == JTokenType.String ? value["$type"]!.Value<string>()!.Split(',')[0].Trim() : string.Empty;
            graph.Nodes.Add(id, new Node { Id = id, Value = value, Index = index, Type = type });
        }
        if (ReadId(nodes[0]["Id"]) != workflowId)
        {
            throw Invalid();
        }
        foreach (var node in graph.Nodes.Values)
        {
            if (node.Value["Activities"] is null)
            {
                continue;
            }
            if (node.Value["Activities"] is not JArray activities)
            {
                throw Invalid();
            }
            for (var index = 0; index < activities.Count; index++)
            {
                var id = ReadId(activities[index]);
                // The Parent check catches a child listed twice, whether in one array or in two.
                if (id == workflowId || !graph.Nodes.TryGetValue(id, out var child) || child.Parent is not null)
                {
                    throw Invalid();
                }
                child.Parent = node;
                child.Order = index;
                node.Children.Add(child);
            }
        }
        // A repeated id while walking up the parent chain means a cycle, for example A listing B
        // while B lists A.
        foreach (var node in graph.Nodes.Values)
        {
            var active = new HashSet<Guid>();
            for (Node? current = node; current is not null; current = current.Parent)
            {
                if (!active.Add(current.Id) || active.Count > 128)
                {
                    throw Invalid();
                }
            }
        }
        // Children are pushed in reverse so that they pop in array order. With root [A,B] and A
        // [C], the order is root, A, C, B.
        var stack = new Stack<Node>();
        stack.Push(graph.Nodes[workflowId]);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            // These calls only check types and throw on a non-boolean flag.
            ReadBoolean(node.Value, "Disabled", false);
            ReadBoolean(node.Value, "DisableNotAvailable", false);
            if (IsMllp(node))
            {
                ReadBoolean(node.Value, "KeepConnectionOpen", false);
            }
            graph.OrderedNodes.Add(node);
            for (var index = node.Children.Count - 1; index >= 0; index--)
            {
                stack.Push(node.Children[index]);
            }
        }
        return graph;
    }

    private static Guid ReadId(JToken? token)
    {
        // An id must be a JSON string that parses as a non-empty GUID.
        if (token?.Type != JTokenType.String || !Guid.TryParse(token.Value<string>(), out var value) || value == Guid.Empty)
        {
            throw Invalid();
        }
        return value;
    }

    /// <summary>
    /// An explicit JSON null is a token of type Null, not a missing property, so it throws here
    /// instead of returning the default.
    /// </summary>
    private static bool ReadBoolean(JObject value, string property, bool defaultValue)
    {
        if (value[property] is null)
        {
            return defaultValue;
        }
        if (value[property]!.Type != JTokenType.Boolean)
        {
            throw Invalid();
        }
        return value[property]!.Value<bool>();
    }

    /// <summary>
    /// Returns null for a missing token, a non-integer, a value outside long's range, or a value
    /// outside the bounds. For example, a Port of 70000 gives null.
    /// </summary>
    private static int? ReadInteger(JObject value, string property, int minimum, int maximum)
    {
        var token = value[property];
        if (token is null || token.Type != JTokenType.Integer || !long.TryParse(token.ToString(), out var parsed) || parsed < minimum || parsed > maximum)
        {
            return null;
        }
        return (int)parsed;
    }

    /// <summary>
    /// An absent property passes. A present one must be an integer in range, so the string "2575"
    /// fails.
    /// </summary>
    private static void ValidateOptionalInteger(JObject value, string property, int minimum, int maximum)
    {
        if (value[property] is not null && ReadInteger(value, property, minimum, maximum) is null)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Every validation failure raises this same message, which never says which check failed.
    /// </summary>
    private static InvalidDataException Invalid() => new("The protected workflow draft or requested structural edit is invalid.");

    /// <summary>
    /// Nodes holds every WorkflowPattern entry by id. OrderedNodes holds only the root and its
    /// descendants, in depth-first order.
    /// </summary>
    private sealed class Graph
    {
        internal JObject Document = new();
        internal Dictionary<Guid, Node> Nodes { get; } = [];
        internal List<Node> OrderedNodes { get; } = [];
    }

    /// <summary>
    /// Value is the live object inside the graph's Document, so edits to it change that document.
    /// Index is the fixed position in WorkflowPattern. Order is the position in the parent's
    /// Activities.
    /// </summary>
    private sealed class Node
    {
        internal Guid Id;
        internal JObject Value = new();
        internal int Index;
        internal string Type = string.Empty;
        internal Node? Parent;
        internal int Order;
        internal List<Node> Children { get; } = [];
    }
}
