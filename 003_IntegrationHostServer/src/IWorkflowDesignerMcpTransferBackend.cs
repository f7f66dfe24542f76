/*
 * Declares the per-kind work of a grouped server transfer: prepare a reviewable item, validate it
 * again just before the transfer, apply it, and undo an applied item. Apply and undo call the
 * authorize action before they change anything.
 */
using IntegrationHost.Types;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpTransferBackend
{
    Task<WorkflowDesignerMcpManageTransfers.PreparedItem> PrepareAsync(WorkflowDesignerMcpServerItem item);

    Task ValidateAsync(WorkflowDesignerMcpManageTransfers.PreparedItem item);

    Task<WorkflowDesignerMcpManageTransfers.AppliedItem> ApplyAsync(WorkflowDesignerMcpManageTransfers.PreparedItem item, Action authorize);

    Task UndoAsync(WorkflowDesignerMcpManageTransfers.AppliedItem item, Action authorize);
}
