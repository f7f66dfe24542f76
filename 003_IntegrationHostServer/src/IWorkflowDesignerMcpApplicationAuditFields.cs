/*
 * Exposes, read-only, the fields an audit event carries: its kind, string client and principal
 * identifiers, Guid identifiers tying it to a workflow and its browser and request context, a
 * semantic code with its digest, and a linked event id held as a string.
 */
using IntegrationHost.Types;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using System.Runtime;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpApplicationAuditFields
{
  WorkflowDesignerMcpApplicationAuditEventKind Kind { get; }

  string ClientId { get; }

  string ClientFingerprint { get; }

  string PrincipalKey { get; }

  Guid WorkflowId { get; }

  Guid GrantId { get; }

  Guid PageInstanceId { get; }

  Guid BrowserSessionId { get; }

  Guid TurnId { get; }

  Guid RequestId { get; }

  string SemanticCode { get; }

  string SemanticDigest { get; }

  string LinkedEventId { get; }
}
