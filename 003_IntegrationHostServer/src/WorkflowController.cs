/*
 * The host's workflows as the designer and Server Overview list them, and the structural check a
 * designer save must pass. A caller sees the workflows it may view the status of; a workflow's
 * file metadata only with the right to view its payload.
 */
using DravaZo.Workflow;
using IntegrationHost.Types;
using Microsoft.AspNetCore.Mvc;

namespace IntegrationHost.Server;

public sealed class WorkflowController : ControllerBase
{
    private readonly WorkflowHost host;

    /// <summary>A null host means the process's own WorkflowHost.</summary>
    public WorkflowController(WorkflowHost host = null) => this.host = host ?? WorkflowHost.Instance;

    [HttpGet("Workflow")]
    public IEnumerable<Workflow> GetAll()
    {
        var cookie = Request.Headers.Cookie.ToString();
        var authenticated = User?.Identity?.IsAuthenticated == true;
        AdminSecurityService.ValidateAuthenticatedRequest(cookie, authenticated, Request.Headers["X-IntegrationHost-CSRF"].ToString(), Request.Method);
        var result = new List<Workflow>();
        foreach (var hosted in host.GetWorkflows())
        {
            var id = hosted.Id.ToString("D");
            if (!AdminSecurityService.CanCapability(cookie, authenticated, PermissionResourceKind.Workflow, id, "Workflow.Status.View"))
                continue;
            var workflow = host.GetWorkflow(hosted.Id);
            if (workflow != null)
                result.Add(AdminSecurityService.CanCapability(cookie, authenticated, PermissionResourceKind.Workflow, id, "Workflow.Payload.View")
                    ? workflow
                    : ProjectWorkflowMetadata(workflow));
        }
        return result;
    }

    /// <summary>The workflows as GET Workflow gives them, and whether the server holds a critical notification of its own.</summary>
    [HttpGet("WorkflowListWithServerNotifications")]
    public WorkflowsListWithServerNotifications GetAllWithServerNotifications() => new()
    {
        Workflows = GetAll(),
        HasCriticalServerNotification = host.GetNotifications().Any(notice => notice.WorkflowId == Guid.Empty && notice.Critical)
    };

    /// <summary>The notifications raised through NotificationsManager: the server's, and those of the workflows the caller sees.</summary>
    [HttpGet("Notification")]
    public IEnumerable<Notification> GetNotifications()
    {
        var visible = GetAll().Select(workflow => workflow.Id).ToHashSet();
        return host.GetNotifications().Where(notice => notice.WorkflowId == Guid.Empty || visible.Contains(notice.WorkflowId));
    }

    /// <summary>The status view of a workflow: its id, name, state and revision, without its file metadata.</summary>
    internal static Workflow ProjectWorkflowMetadata(Workflow workflow) => workflow == null ? null : new Workflow
    {
        Id = workflow.Id,
        Name = workflow.Name,
        IsRunning = workflow.IsRunning,
        WorkflowRevision = workflow.WorkflowRevision?.DeepClone()
    };

    /// <summary>
    /// A designer save must be a JSON workflow file whose one receiver carries the workflow id, with
    /// unique settings that all belong to the receiver's graph and bind only inside the document.
    /// </summary>
    internal static void ValidateWorkflowDesignerSavePreflight(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > WorkflowSafeDraftProjector.MaximumDocumentLength)
            throw new InvalidDataException("The workflow document is empty or too large.");
        var file = WorkflowFile.GetWorkflowFileFromJsonString(json);
        if (file?.WorkflowPattern == null || !Guid.TryParse(file.WorkflowId, out var workflowId))
            throw new InvalidDataException("The workflow document has no workflow id.");
        WorkflowSaveOwnershipGuards.RequireShape(workflowId, file.WorkflowPattern);
    }
}
