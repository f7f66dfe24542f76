/*
 * Adjusts MCP tool listings and call results before clients see them. PublishTool returns most
 * tools unchanged but edits a copy of apply_changes, manage, or any tool whose output schema is
 * not an object schema: apply_changes has every local $ref inlined by ExpandReferences, and manage
 * has one property type widened. PublishCallResult wraps non-object structured results in an
 * object, which matches PublishTool dropping non-object output schemas.
 */
using ModelContextProtocol.Protocol;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IntegrationHost.Server;

/// <summary>
/// Adjusts published MCP tool contracts so that clients can consume them:
/// expands references in selected input schemas and wraps structured results
/// that are not objects.
/// </summary>
internal static class WorkflowDesignerMcpInputSchemas
{
    internal static ListToolsResult Publish(ListToolsResult result)
    {
        result.Tools = result.Tools.Select(PublishTool).ToArray();
        return result;
    }

    /// <summary>
    /// Requires a literal string type of object; a type array such as ["object","null"] or a
    /// missing type counts as not an object schema.
    /// </summary>
    internal static bool IsObjectSchema(JsonElement? schema)
    {
        return schema is { ValueKind: JsonValueKind.Object } value
               && value.TryGetProperty("type", out var type)
               && type.ValueKind == JsonValueKind.String
               && type.GetString() == "object";
    }

    internal static CallToolResult PublishCallResult(CallToolResult result)
    {
        // A null result, absent content or object content passes through unchanged; anything else
        // is nested under a result key, so [1,2] becomes {"result":[1,2]}.
        if (result?.StructuredContent is { ValueKind: not JsonValueKind.Object } value)
            result.StructuredContent = JsonSerializer.SerializeToElement(
                new JsonObject { ["result"] = JsonNode.Parse(value.GetRawText())! });
        return result;
    }

    private static Tool PublishTool(Tool tool)
    {
        // Such a schema describes the bare value that PublishCallResult later wraps, so it is
        // removed instead of advertised.
        var wrapsOutput = tool.OutputSchema.HasValue && !IsObjectSchema(tool.OutputSchema);
        if (tool.Name is not "apply_changes" and not "manage" && !wrapsOutput)
            return tool;

        var options = ModelContextProtocol.McpJsonUtilities.DefaultOptions;
        // Round-tripping through JSON yields an independent copy, so the edits below never touch
        // the caller's tool.
        var published = JsonSerializer.Deserialize<Tool>(
            JsonSerializer.SerializeToElement(tool, options), options)!;
        if (wrapsOutput) published.OutputSchema = null;
        if (tool.Name is not "apply_changes" and not "manage") return published;

        tool = published;
        var schema = JsonNode.Parse(tool.InputSchema.GetRawText())!.AsObject();
        if (tool.Name == "apply_changes")
        {
            // References resolve against this clone, so targets read the original definitions even
            // while the schema is rewritten in place.
            var definitions = schema.DeepClone().AsObject();
            ExpandReferences(schema, definitions, new HashSet<string>(StringComparer.Ordinal));
        }
        else
        {
            // `manage` accepts an object or null as its `values` member.
            schema["properties"]!["values"]!["type"] = new JsonArray("object", "null");
        }
        tool.InputSchema = JsonSerializer.SerializeToElement(schema);

        return tool;
    }

    private static void ExpandReferences(JsonNode node, JsonObject root, ISet<string> ancestors)
    {
        if (node is JsonArray array)
        {
            foreach (var item in array) ExpandReferences(item!, root, ancestors);
            return;
        }

        if (node is not JsonObject value)
            return;

        if (value["$ref"] is JsonValue reference)
        {
            var name = reference.GetValue<string>();
            // Only local pointers are allowed, and a name already on the current expansion path
            // means a cycle; it is removed again after expansion, so repeated non-nested uses are
            // fine.
            if (!name.StartsWith("#/", StringComparison.Ordinal) || !ancestors.Add(name))
                throw new InvalidOperationException("A tool input schema has an unsupported reference.");

            JsonNode target = root;
            foreach (var part in name[2..].Split('/'))
            {
                // Unescapes JSON Pointer tokens with ~1 before ~0, so the token a~01 becomes the
                // key a~1 rather than a/.
                var key = part.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal);
                target = target[key]!;
            }

            var expanded = target.DeepClone().AsObject();
            ExpandReferences(expanded, root, ancestors);
            ancestors.Remove(name);

            value.Remove("$ref");
            // Keywords written next to $ref win over the target's, except empty objects, which the
            // target replaces: {"$ref":"#/$defs/X","description":"d"} with X of
            // {"type":"object","description":"x"} becomes {"description":"d","type":"object"}.
            foreach (var property in expanded)
            {
                if (value.TryGetPropertyValue(property.Key, out var existing)
                    && existing is not JsonObject { Count: 0 })
                    continue;
                value[property.Key] = property.Value?.DeepClone();
            }
        }

        foreach (var property in value)
            ExpandReferences(property.Value!, root, ancestors);
    }
}
