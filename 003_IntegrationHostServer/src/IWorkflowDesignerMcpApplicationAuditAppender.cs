/*
 * Contract for appending one audit event asynchronously and getting back a receipt; callers may
 * omit the cancellation token, which defaults to none.
 */
namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpApplicationAuditAppender
{
  Task<WorkflowDesignerMcpApplicationAuditReceipt> AppendAsync(
    WorkflowDesignerMcpApplicationAuditEvent auditEvent,
    CancellationToken cancellationToken = default);
}
