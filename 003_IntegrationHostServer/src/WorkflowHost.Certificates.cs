/*
 * The host's side of certificate and System Database monitoring: one workflow started or
 * stopped on its own (HTTP.sys bindings stop the receivers whose certificate is refused), the
 * alerts whose mail servers the certificate readiness lists, and the notices the monitors publish.
 * Certificate notices carry their condition code as uniqueness code, so a later plan replaces or
 * removes exactly the notices it published.
 */
using IntegrationHost.Certificates;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

public sealed partial class WorkflowHost
{
    private const string CertificateNoticePrefix = "Certificate:";

    /// <summary>Starts one loaded workflow's receiver, when it is not running.</summary>
    public void Start(Guid workflowId)
    {
        HostedWorkflowRuntime workflow;
        lock (gate)
            if (!workflows.TryGetValue(workflowId, out workflow))
                throw new ArgumentException("No workflow " + workflowId + " is loaded.");
        if (workflow.Manager == null)
            StartWorkflow(workflow);
    }

    /// <summary>Stops one workflow's receiver and waits a bounded time for its message in progress.</summary>
    public void Stop(Guid workflowId)
    {
        HostedWorkflowRuntime workflow;
        lock (gate)
            if (!workflows.TryGetValue(workflowId, out workflow) || workflow.Manager == null)
                return;
        var manager = workflow.Manager;
        manager.StopReceiving();
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (manager.IsReceiving && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        manager.Dispose();
        workflow.Manager = null;
    }

    /// <summary>The alerts configured on this host, kept in Alerts.json beside the workflows folder.</summary>
    public List<Types.Alert> GetAllAlerts()
    {
        var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(WorkflowsDirectory)) ?? WorkflowsDirectory, "Alerts.json");
        return File.Exists(path) ? JsonConvert.DeserializeObject<List<Types.Alert>>(File.ReadAllText(path)) ?? new() : new();
    }

    internal IReadOnlyCollection<CertificateNoticeKey> GetCertificateNoticeKeys()
    {
        lock (gate)
            return notifications.Where(notice => notice.UniquenessCode?.StartsWith(CertificateNoticePrefix, StringComparison.Ordinal) == true)
                .Select(notice => new CertificateNoticeKey(notice.UniquenessCode, notice.WorkflowId)).ToArray();
    }

    internal void ApplyCertificateNotices(CertificateNoticePlan plan)
    {
        lock (gate)
            foreach (var key in plan.Remove)
                notifications.RemoveAll(notice => notice.WorkflowId == key.WorkflowId && notice.UniquenessCode == key.Code);
        foreach (var condition in plan.Publish)
            AddNotification(condition.Text, condition.WorkflowId, condition.Critical, condition.Code);
    }

    internal void ApplySystemDatabaseNotice(SystemDatabaseNoticeState state)
    {
        lock (gate)
            SystemDatabaseNoticeMonitor.ApplyNotice(notifications, state);
    }
}
