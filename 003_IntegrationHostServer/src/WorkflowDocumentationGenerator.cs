/*
 * Turns a workflow document into a documentation model and the model into one HTML page. The
 * generator reads the document's name, saved time and WorkflowPattern: the receiver comes first,
 * then the settings its Activities list names, in that order, then any other settings. Each step
 * keeps its label, its kind (the $type's class name in words), whether it is disabled, and its
 * remaining properties flattened to name/value rows (nested objects and lists by path). The
 * renderer HTML-encodes every value it writes. Callers pass a sanitized document, so the model
 * holds only what the sanitizer kept.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.WorkflowDesigner.Core.Documentation;

/// <summary>Choices for the generated documentation; the defaults document every step.</summary>
public sealed class WorkflowDocumentationOptions
{
}

public sealed record WorkflowDocumentationModel(string Title, string Modified, IReadOnlyList<WorkflowDocumentationStep> Steps);

public sealed record WorkflowDocumentationStep(int Position, string Name, string Kind, bool Disabled, IReadOnlyList<KeyValuePair<string, string>> Properties);

public static class WorkflowDocumentationGenerator
{
    private static readonly HashSet<string> StepFields = new(StringComparer.Ordinal) { "$type", "Id", "Name", "WorkflowPatternName", "Disabled", "Activities" };

    public static WorkflowDocumentationModel Build(JObject document, WorkflowDocumentationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var rows = (document?["WorkflowPattern"] as JArray)?.OfType<JObject>().ToList() ?? [];
        var ordered = rows.Take(1).ToList();
        foreach (var id in (rows.FirstOrDefault()?["Activities"] as JArray ?? []).Select(item => item.ToString()))
        {
            var row = rows.Skip(1).FirstOrDefault(candidate => string.Equals(candidate["Id"]?.ToString(), id, StringComparison.OrdinalIgnoreCase));
            if (row != null && !ordered.Contains(row))
                ordered.Add(row);
        }
        ordered.AddRange(rows.Where(row => !ordered.Contains(row)));
        var steps = ordered.Select((row, index) =>
        {
            var properties = new List<KeyValuePair<string, string>>();
            foreach (var property in row.Properties().Where(property => !StepFields.Contains(property.Name)))
                Flatten(property.Name, property.Value, properties);
            return new WorkflowDocumentationStep(index + 1, row["Name"]?.ToString() ?? "Step " + (index + 1), Kind(row["$type"]?.ToString()),
                row["Disabled"]?.Type == JTokenType.Boolean && row["Disabled"]!.Value<bool>(), properties);
        }).ToList();
        var modified = document?["Modified"] is { } saved && saved.Type is JTokenType.Date or JTokenType.String ? saved.ToString() : string.Empty;
        return new WorkflowDocumentationModel(document?["Name"]?.ToString() ?? "Workflow", modified, steps);
    }

    /// <summary>"DravaZo.Functions.Settings.Receivers.MLLPReceiverSetting, DravaZoWorkflow" becomes "MLLP Receiver".</summary>
    private static string Kind(string? type)
    {
        var name = type?.Split(',')[0].Split('.').Last().Trim() ?? string.Empty;
        if (name.EndsWith("Setting", StringComparison.Ordinal))
            name = name[..^"Setting".Length];
        return name.Length == 0 ? "Setting" : Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
    }

    private static void Flatten(string path, JToken value, List<KeyValuePair<string, string>> properties)
    {
        switch (value)
        {
            case JObject item:
                foreach (var property in item.Properties().Where(property => property.Name != "$type"))
                    Flatten(path + "." + property.Name, property.Value, properties);
                if (item["$type"] != null)
                    properties.Add(new(path, Kind(item["$type"]!.ToString())));
                break;
            case JArray list:
                for (var index = 0; index < list.Count; index++)
                    Flatten(path + "[" + (index + 1).ToString(CultureInfo.InvariantCulture) + "]", list[index], properties);
                break;
            default:
                if (value.Type != JTokenType.Null)
                    properties.Add(new(path, value.Type == JTokenType.Boolean ? (value.Value<bool>() ? "Yes" : "No") : value.ToString()));
                break;
        }
    }
}

public static class WorkflowDocumentationHtmlRenderer
{
    public static string Render(WorkflowDocumentationModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        static string E(string text) => WebUtility.HtmlEncode(text ?? string.Empty);
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(E(model.Title)).Append("</title></head>\n<body>\n<h1>")
            .Append(E(model.Title)).Append("</h1>\n");
        if (model.Modified.Length > 0)
            html.Append("<p>Saved ").Append(E(model.Modified)).Append("</p>\n");
        html.Append("<ol>\n");
        foreach (var step in model.Steps)
        {
            html.Append("<li><h2>").Append(E(step.Name)).Append(" <small>").Append(E(step.Kind)).Append("</small></h2>\n");
            if (step.Disabled)
                html.Append("<p><strong>Disabled</strong></p>\n");
            if (step.Properties.Count > 0)
            {
                html.Append("<table>\n");
                foreach (var (name, value) in step.Properties)
                    html.Append("<tr><th>").Append(E(name)).Append("</th><td>").Append(E(value)).Append("</td></tr>\n");
                html.Append("</table>\n");
            }
            html.Append("</li>\n");
        }
        return html.Append("</ol>\n</body></html>\n").ToString();
    }
}
