/*
 * Declares an appender that stores an application audit event and returns a receipt. It also
 * declares a read-only set of audit fields: the event kind, client, principal and workflow
 * identifiers, and semantic codes.
 */
using System.Security.Cryptography;
using IntegrationHost.Types;
using Microsoft.Data.SqlClient;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpApplicationAuditAppender
{
    Task<WorkflowDesignerMcpApplicationAuditReceipt> AppendAsync(
        WorkflowDesignerMcpApplicationAuditEvent auditEvent,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Every member is get-only, so callers cannot change the fields through this interface.
/// </summary>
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
    string PlanOperationCodes { get; }
}
