/*
 * Answers the MCP requests that need no designer page: the runtime status of the host's workflows
 * and the errors-only log read. Error text is returned only to a connection that may read error
 * messages; otherwise the records keep their status and the result says why the text is missing.
 */
using IntegrationHost.Types;

namespace IntegrationHost.Server;

public sealed class WorkflowDesignerMcpDashboardService
{
    public WorkflowDesignerMcpRuntimeResult GetRuntime(WorkflowDesignerMcpClientIdentity client, Guid? workflowId, CancellationToken cancellationToken)
    {
        var host = WorkflowHost.Instance;
        var workflows = host.GetWorkflows();
        if (workflowId is { } id)
        {
            workflows = workflows.Where(workflow => workflow.Id == id).ToArray();
            if (workflows.Count == 0)
                throw new ArgumentException("No workflow with that ID is hosted here.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        var visible = workflows.Select(workflow => workflow.Id).ToHashSet();
        return new WorkflowDesignerMcpRuntimeResult
        {
            ServerName = host.InstanceName,
            ServerStartedUtc = host.StartedUtc,
            LicenseState = host.LicenseState,
            Workflows = workflows.Select(workflow => new WorkflowDesignerMcpRuntimeWorkflow
            {
                WorkflowId = workflow.Id,
                Name = workflow.Name,
                State = workflow.Receiver.Disabled ? "Disabled"
                    : workflow.Manager?.IsReceiving == true ? "Running" : "Stopped",
                MessagesReceived = Interlocked.Read(ref workflow.MessagesReceived),
                Errors = Interlocked.Read(ref workflow.Errors),
                LastMessageUtc = workflow.LastMessageUtc,
                LastErrorUtc = workflow.LastErrorUtc,
                LastError = client.MayReadErrorMessages && workflow.LastError != null
                    ? WorkflowDesignerMcpDiagnosticText.RedactOperationalText(workflow.LastError)
                    : null
            }).ToArray(),
            // Server notices, and the notices of the workflows shown; their text follows the same
            // error-message setting.
            Notifications = host.GetNotifications()
                .Where(notice => notice.WorkflowId == Guid.Empty ? workflowId is null : visible.Contains(notice.WorkflowId))
                .Select(notice => SafeOperationalProjection.Notification(notice, client.MayReadErrorMessages))
                .ToArray()
        };
    }

    public WorkflowDesignerMcpLogReadResult ReadErrorLogs(WorkflowDesignerMcpClientIdentity client, Guid workflowId, int offset, int count, CancellationToken cancellationToken)
    {
        if (WorkflowHost.Instance.GetWorkflow(workflowId) == null)
            throw new ArgumentException("No workflow with that ID is hosted here.");
        cancellationToken.ThrowIfCancellationRequested();
        var result = WorkflowDesignerMcpLogTools.Read(workflowId, offset, count, ["errors"]);
        if (!client.MayReadErrorMessages)
        {
            foreach (var record in result.Records)
                record.Errors = null;
            result.Notice = WorkflowDesignerMcpLogSharingContract.ErrorMessagesBlockReason;
        }
        return result;
    }
}
