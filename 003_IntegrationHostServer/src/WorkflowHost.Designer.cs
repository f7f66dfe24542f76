/*
 * The host's side of the designer's documents: a capture returns the live workflow file's JSON and
 * its revision (sha256 of the file's bytes); a revisioned replace checks the new file (the save
 * guards, ownership against the other hosted workflows, the expected revision, a stopped workflow)
 * and writes it as the workflow's newest version, which the host then loads in place of the old.
 * Protected publishes of drafts run one at a time.
 */
using System.Security.Cryptography;
using System.Text;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Workflow;
using IntegrationHost.Types;

namespace IntegrationHost.Server;

public sealed partial class WorkflowHost
{
    private readonly object publishGate = new();

    /// <summary>The desktop host has no grace period: its licence is either confirmed or not.</summary>
    public void CheckLicenseInGracePeriod() => ThrowErrorIfLicenseIsInvalid();

    /// <summary>The live document of a hosted workflow, captured for one caller's scope (a draft owner, or documentation).</summary>
    public WorkflowDesignerDocumentResponse CaptureWorkflowDesignerDocument(Guid workflowId, string scopeId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeId);
        var bytes = File.ReadAllBytes(NewestVersionPath(workflowId));
        return new WorkflowDesignerDocumentResponse { Revision = RevisionOf(bytes), WorkflowPatternJson = Encoding.UTF8.GetString(bytes) };
    }

    /// <summary>Runs a protected draft's publish; a second publish while one runs is refused.</summary>
    public T ExecuteProtectedWorkflowDraftPublish<T>(Func<T> publish)
    {
        if (!Monitor.TryEnter(publishGate))
            throw new WorkflowDesignerDraftScopeConflictException();
        try
        {
            return publish();
        }
        finally
        {
            Monitor.Exit(publishGate);
        }
    }

    /// <summary>Checks a replacement file for the workflow without writing it.</summary>
    public void PreflightWorkflowPatternRevisioned(Guid workflowId, byte[] bytes, string expectedRevision) =>
        Preflight(workflowId, bytes, expectedRevision);

    /// <summary>Writes the replacement as the workflow's newest version and loads it; returns the new document.</summary>
    public WorkflowDesignerDocumentResponse ReplaceWorkflowPatternRevisioned(Guid workflowId, byte[] bytes, string expectedRevision, string comment)
    {
        lock (publishGate)
        {
            var file = Preflight(workflowId, bytes, expectedRevision);
            var directory = WorkflowArchivePathSecurity.ResolveDirectory(WorkflowsDirectory, workflowId.ToString());
            var version = NextVersionName(directory);
            File.WriteAllBytes(WorkflowArchivePathSecurity.ResolveVersion(WorkflowsDirectory, workflowId.ToString(), version), bytes);
            Log.Instance.Info("Workflow " + workflowId + " replaced (" + comment + ") as " + Path.Combine(directory, version));
            var replaced = Load(workflowId);
            HostedWorkflowRuntime previous;
            lock (gate)
            {
                workflows.TryGetValue(workflowId, out previous);
                workflows[workflowId] = replaced;
            }
            if (previous != null)
                Unregister(previous.File);
            Register(replaced.File);
            return new WorkflowDesignerDocumentResponse { Revision = replaced.Revision, WorkflowPatternJson = Encoding.UTF8.GetString(bytes) };
        }
    }

    private WorkflowFile Preflight(Guid workflowId, byte[] bytes, string expectedRevision)
    {
        var current = File.ReadAllBytes(NewestVersionPath(workflowId));
        if (!string.Equals(RevisionOf(current), expectedRevision, StringComparison.Ordinal))
            throw new WorkflowDesignerRevisionConflictException();
        HostedWorkflowRuntime[] hosted;
        lock (gate)
            hosted = workflows.Values.ToArray();
        if (hosted.Any(workflow => workflow.Id == workflowId && workflow.Manager?.IsReceiving == true))
            throw new WorkflowDesignerRunningConflictException();
        var file = WorkflowFile.GetWorkflowFile(bytes);
        WorkflowRequestGuards.RequireArchivedWorkflowOwner(workflowId, file);
        var owned = WorkflowFile.GetWorkflowFile(current).WorkflowPattern.Select(setting => setting.Id).ToHashSet();
        var foreign = hosted.Where(workflow => workflow.Id != workflowId)
            .SelectMany(workflow => workflow.File.WorkflowPattern.Select(setting => setting.Id)).ToHashSet();
        WorkflowSaveOwnershipGuards.RequireOwnership(workflowId, file.WorkflowPattern, owned, foreign,
            id => owned.Contains(id) || foreign.Contains(id));
        return file;
    }

    /// <summary>The file of the workflow's newest version; KeyNotFoundException when the host holds no such workflow.</summary>
    private static string NewestVersionPath(Guid workflowId)
    {
        var directory = WorkflowArchivePathSecurity.ResolveDirectory(WorkflowsDirectory, workflowId.ToString());
        var newest = Directory.Exists(directory)
            ? NewestVersionName(directory)
            : null;
        return newest == null
            ? throw new KeyNotFoundException("No workflow with that ID is hosted here.")
            : WorkflowArchivePathSecurity.ResolveVersion(WorkflowsDirectory, workflowId.ToString(), newest);
    }

    /// <summary>The newest version file's name in a workflow's folder, or null: versions are numbers, a longer number is a later one.</summary>
    private static string NewestVersionName(string directory) => Directory.EnumerateFiles(directory, "*" + WorkflowExtension).Select(Path.GetFileName)
        .OrderByDescending(name => name.Length).ThenByDescending(name => name, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>The file name of the version after the newest in a workflow's folder (1 when it holds none).</summary>
    private static string NextVersionName(string directory)
    {
        System.Numerics.BigInteger.TryParse(Path.GetFileNameWithoutExtension(NewestVersionName(directory) ?? "0"), out var number);
        return (number + 1) + WorkflowExtension;
    }

    private static string RevisionOf(byte[] bytes) => "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>Takes a replaced file's settings back out of the engine's lists.</summary>
    private static void Unregister(WorkflowFile file)
    {
        var ids = file.WorkflowPattern.Select(setting => setting.Id).ToHashSet();
        var settings = SystemSettings.Instance.FunctionSettings;
        foreach (var list in new System.Collections.IList[] { settings.ReceiverSettings, settings.FilterSettings, settings.TransformerSettings, settings.MessageTypeSettings, settings.SenderSettings, settings.ActivitySettings })
            foreach (var setting in list.Cast<ISetting>().Where(setting => ids.Contains(setting.Id)).ToArray())
                list.Remove(setting);
    }
}
