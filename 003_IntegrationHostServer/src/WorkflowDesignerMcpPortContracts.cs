/*
 * Declares the ports a workflow save goes through. Browser authorization returns a principal for a
 * workflow, and a guard hands out a disposable dispatch claim. A canonical host preflights and
 * persists the exact UTF-8 pattern bytes. A coordinator authorizes, dispatches, checks and cancels
 * saves.
 */
using IntegrationHost.Types;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpNoTouchBrowserAuthorization
{
    WorkflowDesignerMcpBrowserPrincipal RequireCurrentWorkflowEditPrincipal(Guid workflowId);
}

internal interface IWorkflowDesignerMcpSaveBrowserRequestAuthorization
{
    WorkflowDesignerMcpBrowserPrincipal RequireCurrentAuthenticatedPrincipal();

    /// <summary>
    /// The expected principal has the type RequireCurrentAuthenticatedPrincipal returns, so a
    /// principal read earlier can be passed back in here.
    /// </summary>
    WorkflowDesignerMcpBrowserPrincipal RequireCurrentWorkflowEditPrincipal(
        Guid workflowId,
        WorkflowDesignerMcpBrowserPrincipal expectedPrincipal);
}

internal interface IWorkflowDesignerMcpSaveDispatchClaimGuard
{
    Task<IWorkflowDesignerMcpSaveDispatchClaim> AcquireAsync(
        WorkflowDesignerMcpSaveDispatchAuthorization authorization,
        CancellationToken cancellationToken = default);
}

internal interface IWorkflowDesignerMcpSaveDispatchClaim : IDisposable
{
    void MarkDispatching();
}

internal interface IWorkflowDesignerMcpSaveCanonicalHost
{
    /// <summary>
    /// Preflight returns nothing and takes the same authorization and bytes as Persist, which adds
    /// the comment and restart flag and returns the response.
    /// </summary>
    void Preflight(
        WorkflowDesignerMcpSaveDispatchAuthorization authorization,
        byte[] exactWorkflowPatternUtf8);

    WorkflowDesignerDocumentSaveResponse Persist(
        WorkflowDesignerMcpSaveDispatchAuthorization authorization,
        byte[] exactWorkflowPatternUtf8,
        string? comment,
        bool restartIfRunning);
}

internal interface IWorkflowDesignerMcpSaveDispatchCoordinatorPort
{
    Task<WorkflowDesignerMcpSaveDispatchCoordinatorResult> AuthorizeAsync(
        WorkflowDesignerMcpSaveDispatchAuthorization authorization,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Only AuthorizeAsync takes no dispatch reference. Dispatch, Status and Cancel name a dispatch
    /// by that string, and Dispatch takes the pattern as JSON text rather than bytes.
    /// </summary>
    Task<WorkflowDesignerMcpSaveDispatchCoordinatorResult> DispatchAsync(
        WorkflowDesignerMcpSaveDispatchAuthorization authorization,
        string dispatchReference,
        string exactFrozenWorkflowPatternJson,
        CancellationToken cancellationToken = default);

    Task<WorkflowDesignerMcpSaveDispatchCoordinatorResult> StatusAsync(
        WorkflowDesignerMcpSaveDispatchAuthorization authorization,
        string dispatchReference,
        CancellationToken cancellationToken = default);

    Task<WorkflowDesignerMcpSaveDispatchCoordinatorResult> CancelAsync(
        WorkflowDesignerMcpSaveDispatchAuthorization authorization,
        string dispatchReference,
        CancellationToken cancellationToken = default);
}
