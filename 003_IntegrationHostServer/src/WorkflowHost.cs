/*
 * The owner of the workflow engine. The host keeps its workflows as workflow files in its data
 * folder, one folder per workflow id holding that workflow's versions
 * (<Workflows>/<guid>/<version>.hl7Workflow, as WorkflowArchivePathSecurity resolves them); the
 * newest version is the live one. Start loads every workflow, registers its settings with the
 * engine and starts one SendReceiveManager per enabled receiver; Stop stops them. The host also
 * keeps the runtime counters, the dashboard notifications and the state of the licence check.
 */
using System.Security.Cryptography;
using DravaZo;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.MessageLog;
using DravaZo.Notifications;
using DravaZo.Workflow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server;

public sealed partial class WorkflowHost
{
    /// <summary>The name the host's function settings and workflow folder are kept under.</summary>
    public const string ApplicationName = "DravaZoIntegrationServer";
    private const string WorkflowExtension = ".hl7Workflow";

    public static WorkflowHost Instance { get; } = new();

    private readonly object gate = new();
    private readonly Dictionary<Guid, HostedWorkflowRuntime> workflows = new();
    private readonly List<Types.Notification> notifications = new();

    private WorkflowHost()
    {
    }

    public DateTime StartedUtc { get; private set; }

    /// <summary>pending, valid, required or unavailable; set by the licence check.</summary>
    public string LicenseState { get; private set; } = "pending";

    public string InstanceName => SharedSettings.GetSetting("InstanceName", Environment.MachineName);

    public static string WorkflowsDirectory => FunctionSettings.WorkflowsDirectory(ApplicationName);

    public void SetLicenseState(string state)
    {
        LicenseState = state;
        lock (gate)
        {
            // Workflows run under the development licence limits until a licence is confirmed.
            foreach (var workflow in workflows.Values)
                if (workflow.Manager != null)
                    workflow.Manager.IsDevelopmentLicense = state != "valid";
        }
        if (state != "valid")
            AddNotification(state == "unavailable"
                ? "The licence service could not be reached. The licence will be checked again at the next start."
                : "This host has no valid licence.", Guid.Empty, true, "LicenseState");
    }

    /// <summary>The licence check of the management actions: the same as ThrowErrorIfLicenseIsInvalid.</summary>
    public void RequireManagementLicense() => ThrowErrorIfLicenseIsInvalid();

    /// <summary>The log settings, kept in LogSettings.json beside the workflows folder.</summary>
    private static string LogSettingsPath => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(WorkflowsDirectory)) ?? WorkflowsDirectory, "LogSettings.json");

    /// <summary>The log setting of a workflow, or the global one with Guid.Empty; null when none is set.</summary>
    public Types.LogSetting GetLogSetting(Guid workflowId) => MessageLogger.Instance.GetLogSetting(workflowId);

    /// <summary>Sets (null removes) a workflow's log setting, or the global one with Guid.Empty, and saves them all.</summary>
    public void AddLogSetting(Guid workflowId, Types.LogSetting setting)
    {
        lock (gate)
        {
            var saved = File.Exists(LogSettingsPath) ? JsonConvert.DeserializeObject<Dictionary<Guid, Types.LogSetting>>(File.ReadAllText(LogSettingsPath)) ?? new() : new();
            if (setting == null) saved.Remove(workflowId); else saved[workflowId] = setting;
            Directory.CreateDirectory(Path.GetDirectoryName(LogSettingsPath));
            File.WriteAllText(LogSettingsPath, JsonConvert.SerializeObject(saved));
            MessageLogger.Instance.AddLogSetting(workflowId, setting);
        }
    }

    /// <summary>The System Database: the global log setting's connection string when logging goes to a database.</summary>
    public static bool TryGetLoadedSystemDatabaseConnection(out string connection)
    {
        var setting = MessageLogger.Instance.GetLogSetting(Guid.Empty);
        connection = setting?.LogLocation == Types.LogLocations.Database ? setting.ConnectionString ?? string.Empty : string.Empty;
        return connection.Length > 0;
    }

    public void ThrowErrorIfLicenseIsInvalid()
    {
        if (LicenseState != "valid")
            throw new LicenseHelperException(LicenseState == "pending"
                ? "The licence check has not finished yet. Try again shortly."
                : "A valid licence is required for this action.");
    }

    public void Start()
    {
        StartedUtc = DateTime.UtcNow;
        NotificationsManager.Instance.CreateNotificationMethod = AddNotification;
        SystemSettings.Instance.FunctionSettings ??= new FunctionSettings { ApplicationName = ApplicationName };
        LoadSettings();
        Directory.CreateDirectory(WorkflowsDirectory);
        if (File.Exists(LogSettingsPath))
            foreach (var (id, setting) in JsonConvert.DeserializeObject<Dictionary<Guid, Types.LogSetting>>(File.ReadAllText(LogSettingsPath)) ?? new())
                MessageLogger.Instance.AddLogSetting(id, setting);
        var loaded = new List<HostedWorkflowRuntime>();
        foreach (var directory in Directory.EnumerateDirectories(WorkflowsDirectory))
        {
            if (!Guid.TryParse(Path.GetFileName(directory), out var id))
                continue;
            try
            {
                var workflow = Load(id);
                if (workflow == null)
                    continue;
                lock (gate)
                    workflows[id] = workflow;
                Register(workflow.File);
                loaded.Add(workflow);
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception, "Could not load workflow " + id);
                AddNotification("The workflow could not be loaded: " + exception.Message, id, true, "WorkflowLoad");
            }
        }
        SystemSettings.Instance.FunctionSettings.UpgradeAllWorkflowsToTheCurrentVersion();
        foreach (var workflow in loaded.Where(workflow => !workflow.Receiver.Disabled))
            StartWorkflow(workflow);
    }

    public void Stop()
    {
        HostedWorkflowRuntime[] running;
        lock (gate)
            running = workflows.Values.Where(workflow => workflow.Manager != null).ToArray();
        foreach (var workflow in running)
            workflow.Manager.StopReceiving();
        // The receivers stop on their own threads; give each a bounded time to finish its message.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (running.Any(workflow => workflow.Manager.IsReceiving) && DateTime.UtcNow < deadline)
            Thread.Sleep(50);
        foreach (var workflow in running)
        {
            workflow.Manager.Dispose();
            workflow.Manager = null;
        }
    }

    /// <summary>The host's workflows with their runtime state.</summary>
    internal IReadOnlyList<HostedWorkflowRuntime> GetWorkflows()
    {
        lock (gate)
            return workflows.Values.OrderBy(workflow => workflow.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public Types.Workflow GetWorkflow(Guid id)
    {
        HostedWorkflowRuntime workflow;
        lock (gate)
            if (!workflows.TryGetValue(id, out workflow))
                return null;
        return new Types.Workflow
        {
            Id = workflow.Id,
            Name = workflow.Name,
            IsRunning = workflow.Manager?.IsReceiving == true,
            WorkflowRevision = new JObject { ["Id"] = workflow.Revision }
        };
    }

    internal IReadOnlyList<Types.Notification> GetNotifications()
    {
        lock (gate)
            return notifications.ToArray();
    }

    private void AddNotification(string text, Guid workflowId, bool critical, string uniquenessCode)
    {
        lock (gate)
        {
            // A notice with a uniqueness code replaces the earlier notice of the same code for the
            // same workflow.
            if (!string.IsNullOrEmpty(uniquenessCode))
                notifications.RemoveAll(notice => notice.WorkflowId == workflowId && notice.UniquenessCode == uniquenessCode);
            notifications.Add(new Types.Notification
            {
                Id = Guid.NewGuid(),
                WorkflowId = workflowId,
                Date = DateTime.UtcNow,
                Critical = critical,
                UniquenessCode = uniquenessCode,
                Text = text
            });
        }
    }

    /// <summary>
    /// Reads the newest version in the workflow's folder; a workflow file must hold exactly one
    /// receiver, whose id is the workflow id.
    /// </summary>
    private static HostedWorkflowRuntime Load(Guid id)
    {
        var directory = WorkflowArchivePathSecurity.ResolveDirectory(WorkflowsDirectory, id.ToString());
        var newest = NewestVersionName(directory);
        if (newest == null)
            return null;
        var bytes = File.ReadAllBytes(WorkflowArchivePathSecurity.ResolveVersion(WorkflowsDirectory, id.ToString(), newest));
        var file = WorkflowFile.GetWorkflowFile(bytes);
        WorkflowRequestGuards.RequireArchivedWorkflowOwner(id, file);
        var receiver = file.WorkflowPattern.OfType<IReceiverSetting>().Single();
        return new HostedWorkflowRuntime
        {
            Id = id,
            Name = string.IsNullOrEmpty(file.Name) ? receiver.Name : file.Name,
            File = file,
            Receiver = receiver,
            Revision = "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
        };
    }

    /// <summary>Makes the workflow's settings known to the engine, which finds them by id.</summary>
    private static void Register(WorkflowFile file)
    {
        var settings = SystemSettings.Instance.FunctionSettings;
        foreach (var setting in file.WorkflowPattern)
        {
            switch (setting)
            {
                case IReceiverSetting receiver: settings.ReceiverSettings.Add(receiver); break;
                case IFilterSetting filter: settings.FilterSettings.Add(filter); break;
                case ITransformerSetting transformer: settings.TransformerSettings.Add(transformer); break;
                case IMessageTypeSetting messageType: settings.MessageTypeSettings.Add(messageType); break;
            }
            if (setting is ISenderSetting sender)
                settings.SenderSettings.Add(sender);
            if (setting is IActivitySetting activity)
                settings.ActivitySettings.Add(activity);
        }
    }

    private void StartWorkflow(HostedWorkflowRuntime workflow)
    {
        var manager = CreateManager(workflow);
        workflow.Manager = manager;
        manager.StartReceiving(workflow.Receiver);
    }

    /// <summary>An engine loaded with the workflow's settings, its messages and errors counted on the workflow.</summary>
    internal SendReceiveManager CreateManager(HostedWorkflowRuntime workflow)
    {
        var manager = new SendReceiveManager { IsHosted = true, IsDevelopmentLicense = LicenseState != "valid" };
        foreach (var setting in workflow.File.WorkflowPattern)
            manager.DictionaryOfSettings[setting.Id] = setting;
        manager.MessageReceived += (sender, message) =>
        {
            Interlocked.Increment(ref workflow.MessagesReceived);
            workflow.LastMessageUtc = DateTime.UtcNow;
        };
        manager.RaiseError += (sender, text) =>
        {
            Interlocked.Increment(ref workflow.Errors);
            workflow.LastErrorUtc = DateTime.UtcNow;
            workflow.LastError = text;
            Log.Instance.Warn("Workflow " + workflow.Name + ": " + text);
            AddNotification(text, workflow.Id, true, "WorkflowError");
        };
        return manager;
    }

    /// <summary>One hosted workflow: its live file, its engine while it runs, and its counters.</summary>
    internal sealed class HostedWorkflowRuntime
    {
        public Guid Id;
        public string Name;
        public string Revision;
        public WorkflowFile File;
        public IReceiverSetting Receiver;
        public SendReceiveManager Manager;
        public long MessagesReceived;
        public long Errors;
        public DateTime? LastMessageUtc;
        public DateTime? LastErrorUtc;
        public string LastError;
    }
}
