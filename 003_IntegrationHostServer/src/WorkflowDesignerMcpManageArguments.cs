/*
 * Carries one immutable set of optional arguments that several management actions share.
 */
using System.Text.Json;

using IntegrationHost.Types;

namespace IntegrationHost.Server;

/// <summary>
/// Every member is nullable, and Values is kept as unparsed JSON.
/// </summary>
internal sealed record WorkflowDesignerMcpManageArguments(string? SourceServerId, string? DestinationServerId, WorkflowDesignerMcpServerItem[]? Items, string? PreviewRef, string? UndoRef, string? ServerId, string? Section, JsonElement? Values, string[]? Kinds);
