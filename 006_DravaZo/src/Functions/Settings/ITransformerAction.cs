/*
 * One transformer step. Its source is described by path, setting, direction and type, and it has
 * preparation hooks, Process against a workflow instance, cloning and highlighting.
 */
using DravaZo.Functions.Settings.Transformers;
using Newtonsoft.Json;
using System;

namespace DravaZo.Functions.Settings;

public interface ITransformerAction
{
    void Process(WorkflowInstance workflowInstance);

    string FromPath { get; set; }

    Guid FromSetting { get; set; }

    MessageSourceDirection FromDirection { get; set; }

    DravaZo.Functions.MessageTypes FromType { get; set; }

    void Prepare(WorkflowInstance workflowInstance);

    void PrepareItteration(WorkflowInstance workflowInstance);

    string Description { get; }

    /// <summary>
    /// JsonIgnore keeps this property and Index out of Newtonsoft.Json serialization, so they are
    /// not restored on load.
    /// </summary>
    [JsonIgnore]
    int IndentDepth { get; set; }

    [JsonIgnore]
    int Index { get; set; }

    ITransformerAction Clone();

    void Highlight(string text, MessageSourceDirection direction, Guid setting);
}
