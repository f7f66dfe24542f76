/*
 * One event of the MCP application audit ledger, the receipt the ledger returns for it, and the
 * kinds of event recorded.
 */
namespace IntegrationHost.Server;

public enum WorkflowDesignerMcpApplicationAuditEventKind
{
    TraceOutcome
}

public sealed class WorkflowDesignerMcpApplicationAuditEvent : IWorkflowDesignerMcpApplicationAuditFields
{
    public WorkflowDesignerMcpApplicationAuditEventKind Kind { get; init; }
    public string ClientId { get; init; }
    public string ClientFingerprint { get; init; }
    public string PrincipalKey { get; init; }
    public Guid WorkflowId { get; init; }
    public Guid GrantId { get; init; }
    public Guid PageInstanceId { get; init; }
    public Guid BrowserSessionId { get; init; }
    public Guid TurnId { get; init; }
    public Guid RequestId { get; init; }
    public string SemanticCode { get; init; }
    public string SemanticDigest { get; init; }
    public string LinkedEventId { get; init; }
    public string PlanOperationCodes { get; init; }

    /// <summary>
    /// An event that follows from an earlier one (an outcome after its authorization): same
    /// connection, page, turn and request, its own code and digest, and a link to the earlier event.
    /// </summary>
    public static WorkflowDesignerMcpApplicationAuditEvent FromLinkedEvent(
        WorkflowDesignerMcpApplicationAuditEventKind kind, WorkflowDesignerMcpApplicationAuditEvent linked,
        string semanticCode, string semanticDigest) => new()
    {
        Kind = kind,
        ClientId = linked.ClientId,
        ClientFingerprint = linked.ClientFingerprint,
        PrincipalKey = linked.PrincipalKey,
        WorkflowId = linked.WorkflowId,
        GrantId = linked.GrantId,
        PageInstanceId = linked.PageInstanceId,
        BrowserSessionId = linked.BrowserSessionId,
        TurnId = linked.TurnId,
        RequestId = linked.RequestId,
        SemanticCode = semanticCode,
        SemanticDigest = semanticDigest,
        LinkedEventId = linked.SemanticDigest,
        PlanOperationCodes = linked.PlanOperationCodes
    };
}

public sealed class WorkflowDesignerMcpApplicationAuditReceipt
{
    public string ReceiptId { get; init; }
    public DateTimeOffset RecordedAtUtc { get; init; }
}
