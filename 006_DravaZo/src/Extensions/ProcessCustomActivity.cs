/*
 * Runs a custom activity through an out-of-process extension provider. Prepare acquires a lease
 * for the activity's type name and sends a Prepare call. Process, AllFunctionsSucceded and
 * RollBack then forward their phases through the lease and apply each result back to the workflow,
 * and Close sends Close and releases the lease. Prepare must succeed first, otherwise Invoke
 * throws. Every lease call blocks synchronously, and Cancel signals a single source that every
 * phase except Close uses.
 */
using System.Threading;

namespace DravaZo.Extensions;

internal sealed class ProcessCustomActivity : DravaZo.Integrations.ICustomActivity
{
    private readonly Functions.Settings.Activities.CustomActivityContainerSetting setting;
    private ExtensionProviderLease? lease;
    private WorkflowInstance? workflow;
    private DravaZo.Integrations.IActivityInstance? activity;
    private readonly CancellationTokenSource cancellation = new();
    internal ProcessCustomActivity(Functions.Settings.Activities.CustomActivityContainerSetting setting) => this.setting = setting;
    public void Prepare(DravaZo.Integrations.IWorkflowInstance workflowInstance, DravaZo.Integrations.IActivityInstance activityInstance)
    {
        workflow = (WorkflowInstance)workflowInstance; activity = activityInstance; ExtensionRuntimeBridge.RequireRuntime(workflow);
        lease = ExtensionCatalogService.Instance.AcquireAsync("Activity", setting.CustomActivityTypeName, cancellation.Token).GetAwaiter().GetResult();
        // When Prepare fails, Close is attempted and its own errors are swallowed. The lease is
        // then disposed and cleared, so later phases throw "not prepared", and the original
        // exception is rethrown.
        try { Invoke("Prepare", new Dictionary<string, string>()); }
        catch { try { ClosePreparedSession(); } catch { } finally { lease!.Dispose(); lease = null; } throw; }
    }
    public void Process(DravaZo.Integrations.IWorkflowInstance workflowInstance, DravaZo.Integrations.IActivityInstance activityInstance, Dictionary<string, string> parameters)
    {
        // Updating workflow and activity means the result is applied to the instances passed in
        // this call.
        workflow = (WorkflowInstance)workflowInstance; activity = activityInstance; Invoke("Process", parameters);
    }
    public void AllFunctionsSucceded(DravaZo.Integrations.IWorkflowInstance workflowInstance, DravaZo.Integrations.IActivityInstance activityInstance) => Invoke("AllFunctionsSucceeded", new());
    public void RollBack(DravaZo.Integrations.IWorkflowInstance workflowInstance, DravaZo.Integrations.IActivityInstance activityInstance) => Invoke("RollBack", new());
    /// <summary>
    /// A Cancel call that arrives after Close has disposed the source is ignored.
    /// </summary>
    public void Cancel() { try { cancellation.Cancel(); } catch (ObjectDisposedException) { } }
    public void Close()
    {
        try { if (lease is not null) ClosePreparedSession(); }
        finally { lease?.Dispose(); lease = null; cancellation.Dispose(); }
    }
    /// <summary>
    /// CancellationToken.None means a cancelled activity still sends Close to its provider.
    /// </summary>
    private void ClosePreparedSession() => lease!.InvokeAsync(
        ExtensionRuntimeBridge.CreateRequest(workflow!, activity!, "Close", new Dictionary<string, string>()),
        CancellationToken.None, 5).GetAwaiter().GetResult();
    private void Invoke(string phase, Dictionary<string, string> parameters)
    {
        if (lease is null) throw new InvalidOperationException("The custom activity provider has not been prepared.");
        ExtensionRuntimeBridge.RequireRuntime(workflow!);
        var request = ExtensionRuntimeBridge.CreateRequest(workflow!, activity!, phase, parameters);
        var result = lease.InvokeAsync(request, cancellation.Token).GetAwaiter().GetResult();
        // The result is applied together with the parameters as the request carries them, not the
        // caller's dictionary.
        ExtensionRuntimeBridge.ApplyResult(workflow!, activity!, lease.Descriptor, result, request.Parameters);
    }
}
