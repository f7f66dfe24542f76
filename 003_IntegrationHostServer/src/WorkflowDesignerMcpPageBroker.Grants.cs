/*
 * The main part of the page broker: the page grants (a designer page that enabled MCP for a
 * connection holds a grant for its workflow), the log reads and page requests parked on them, the
 * checks made before a page is asked for anything, and the audit digests. A page takes its
 * requests and completes them over the page channel (WorkflowDesignerMcpPageChannelContract.RoutePrefix);
 * until a page holds a grant, every request that needs a page is refused with the message that
 * asks the user to open the workflow.
 */
using System.Security.Cryptography;
using System.Text;
using IntegrationHost.Types;
using ModelContextProtocol;

namespace IntegrationHost.Server;

public sealed partial class WorkflowDesignerMcpPageBroker
{
    /// <summary>The host page that can watch logs without confirming that it is visible.</summary>
    internal const string BrowserCapableLogWatchHostPageKey = "log-watch";

    private readonly object gate = new();
    private readonly Dictionary<Guid, PageGrantState> grantsById = new();
    private readonly IWorkflowDesignerMcpApplicationAuditAppender applicationAuditLedger;

    public WorkflowDesignerMcpPageBroker()
        : this(null)
    {
    }

    internal WorkflowDesignerMcpPageBroker(IWorkflowDesignerMcpApplicationAuditAppender applicationAuditLedger)
    {
        this.applicationAuditLedger = applicationAuditLedger;
    }

    /// <summary>An extra check of the connection before any page is asked; none by default.</summary>
    internal IWorkflowDesignerMcpPageAccessPolicy? AccessPolicy { get; init; }

    /// <summary>Refuses log reads for a connection whose page turned log sharing off.</summary>
    private void RequireLogSharing(string clientId)
    {
        if (grantsById.Values.Any(state => state.Grant.ClientId == clientId && !state.Grant.LogSharingAllowed))
            throw new McpException(WorkflowDesignerMcpLogSharingContract.ConnectionBlockReason);
    }

    private static void RequireLogOwnerAccess(WorkflowDesignerMcpClientIdentity client, Guid workflowId)
    {
        if (!client.MayAskForLogData)
            throw new McpException(WorkflowDesignerMcpLogSharingContract.ConnectionBlockReason);
        if (WorkflowHost.Instance.GetWorkflow(workflowId) == null)
            throw new McpException("No workflow with that ID is hosted here.");
    }

    private void PruneExpiredUnderLock()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var expired in grantsById.Values.Where(state => state.Grant.ExpiresAtUtc <= now).ToArray())
            RevokeUnderLock(expired);
    }

    /// <summary>The grant a page reference names for this connection; stopped grants only when allowed.</summary>
    private PageGrantState GetClientGrantUnderLock(WorkflowDesignerMcpClientIdentity client, string pageReference, bool allowStopped)
    {
        var state = grantsById.Values.FirstOrDefault(candidate =>
            candidate.Grant.PageReference == pageReference && candidate.Grant.ClientId == client.ClientId);
        if (state is null)
            throw new McpException("That Workflow Designer page is not open for this MCP connection. Open the workflow and enable MCP, then retry.");
        if (state.Stopped && !allowStopped)
            throw new McpException("MCP was stopped by the user. Wait for the user to resume MCP in the designer before retrying.");
        return state;
    }

    private static void ValidatePreviewTraceInput(WorkflowDesignerMcpTracePageInput input, bool strict)
    {
        // The trace input's content belongs to the page, which validates it against its draft;
        // here it only has to be present.
        ArgumentNullException.ThrowIfNull(input);
    }

    /// <summary>
    /// Parks a request on the page's grant, where the page picks it up on its next poll, and
    /// returns the pending request that the page's completion finishes.
    /// </summary>
    private PendingPageRequest SendRequestCoreAsync(
        WorkflowDesignerMcpClientIdentity client, string pageReference, WorkflowDesignerMcpPageRequestKind kind,
        Guid turnId, Guid requestId, WorkflowDesignerMcpPageTurnDisposition disposition,
        WorkflowDesignerMcpAuditAuthorizationTicket auditAuthorization,
        WorkflowDesignerMcpActivityCreateInput activityCreateInput,
        WorkflowDesignerMcpActivityEnabledInput activityEnabledInput,
        WorkflowDesignerMcpActivityMoveAfterInput activityMoveAfterInput,
        WorkflowDesignerMcpActivityDeleteInput activityDeleteInput,
        WorkflowDesignerMcpActivityMessageTypeInput activityMessageTypeInput,
        CancellationToken cancellationToken,
        WorkflowDesignerMcpMllpSenderConfigurationInput mllpSenderConfigurationInput,
        WorkflowDesignerMcpTimerReceiverConfigurationInput timerReceiverConfigurationInput,
        WorkflowDesignerMcpDicomSenderConfigurationInput dicomSenderConfigurationInput,
        WorkflowDesignerMcpMappingAddInput mappingAddInput,
        WorkflowDesignerMcpSetVariableFromFieldInput setVariableFromFieldInput,
        WorkflowDesignerMcpTracePageInput traceInput,
        WorkflowDesignerMcpPrepareForSaveInput prepareForSaveInput,
        WorkflowDesignerMcpTemplateEditBatchInput templateEditInput,
        WorkflowDesignerMcpNamedTemplateInput namedTemplateInput,
        WorkflowDesignerMcpTransformerInput transformerInput,
        WorkflowDesignerMcpFilterManagementInput filterManagementInput,
        WorkflowDesignerMcpTemplateFieldBindingInput templateFieldBindingInput,
        WorkflowDesignerMcpTemplateFieldBindingInput[] templateFieldBindingInputs,
        WorkflowDesignerMcpTemplateVariableFormatterChangeInput templateVariableFormatterChangeInput,
        WorkflowDesignerMcpFormatterChangeInput formatterChangeInput,
        WorkflowDesignerMcpActivityTypeConversionInput activityTypeConversionInput,
        WorkflowDesignerMcpDraftNoteInput draftNoteInput,
        WorkflowDesignerMcpDraftHistoryInput draftHistoryInput,
        bool requestMessageDataSharing,
        WorkflowDesignerMcpFieldPresenceFilterAddInput fieldPresenceFilterAddInput,
        WorkflowDesignerMcpFilterAddInput filterAddInput,
        WorkflowDesignerMcpAuthoringItemDeleteInput authoringItemDeleteInput,
        bool allowMessageDataSharing,
        WorkflowDesignerMcpDatabaseSenderConnectionReferenceInput databaseSenderConnectionReferenceInput,
        WorkflowDesignerMcpLoadedWorkflowCommand loadedWorkflowCommand)
    {
        lock (gate)
        {
            cancellationToken.ThrowIfCancellationRequested();
            AccessPolicy?.RequireClient(client);
            PruneExpiredUnderLock();
            var state = GetClientGrantUnderLock(client, pageReference, false);
            var pending = new PendingPageRequest(new WorkflowDesignerMcpPageChannelRequest
            {
                Sequence = ++state.Sequence,
                RequestId = requestId,
                PageInstanceId = state.Grant.PageInstanceId,
                BrowserSessionId = state.Grant.BrowserSessionId,
                TurnId = turnId,
                Kind = kind,
                Disposition = disposition,
                AuditAuthorization = auditAuthorization,
                ActivityCreateInput = activityCreateInput,
                ActivityEnabledInput = activityEnabledInput,
                ActivityMoveAfterInput = activityMoveAfterInput,
                ActivityDeleteInput = activityDeleteInput,
                ActivityMessageTypeInput = activityMessageTypeInput,
                MllpSenderConfigurationInput = mllpSenderConfigurationInput,
                TimerReceiverConfigurationInput = timerReceiverConfigurationInput,
                DicomSenderConfigurationInput = dicomSenderConfigurationInput,
                MappingAddInput = mappingAddInput,
                SetVariableFromFieldInput = setVariableFromFieldInput,
                TraceInput = traceInput,
                PrepareForSaveInput = prepareForSaveInput,
                TemplateEditInput = templateEditInput,
                NamedTemplateInput = namedTemplateInput,
                TransformerInput = transformerInput,
                FilterManagementInput = filterManagementInput,
                TemplateFieldBindingInput = templateFieldBindingInput,
                TemplateFieldBindingInputs = templateFieldBindingInputs,
                TemplateVariableFormatterChangeInput = templateVariableFormatterChangeInput,
                FormatterChangeInput = formatterChangeInput,
                ActivityTypeConversionInput = activityTypeConversionInput,
                DraftNoteInput = draftNoteInput,
                DraftHistoryInput = draftHistoryInput,
                RequestMessageDataSharing = requestMessageDataSharing,
                FieldPresenceFilterAddInput = fieldPresenceFilterAddInput,
                FilterAddInput = filterAddInput,
                AuthoringItemDeleteInput = authoringItemDeleteInput,
                AllowMessageDataSharing = allowMessageDataSharing,
                DatabaseSenderConnectionReferenceInput = databaseSenderConnectionReferenceInput,
                LoadedWorkflowCommand = loadedWorkflowCommand
            });
            if (!state.Requests.TryAdd(requestId, pending))
                throw new McpException("A request with that ID is already waiting for this page.");
            // A page waiting in a poll takes the request at once.
            state.ActivePollTimeout?.Cancel();
            return pending;
        }
    }

    /// <summary>Asks the page to cancel a trace it may already be running.</summary>
    private void SignalTraceCancellation(WorkflowDesignerMcpClientIdentity client, string pageReference, Guid turnId, Guid requestId)
    {
        lock (gate)
        {
            var state = grantsById.Values.FirstOrDefault(candidate =>
                candidate.Grant.PageReference == pageReference && candidate.Grant.ClientId == client.ClientId);
            if (state is null || !state.Requests.TryGetValue(requestId, out var pending) || pending.Request.TurnId != turnId)
                return;
            pending.CancellationSignalled = true;
            state.ActivePollTimeout?.Cancel();
        }
    }

    private async Task<WorkflowDesignerMcpPageCompletionRequest> WaitForCompletionAsync(PendingPageRequest pending, CancellationToken cancellationToken)
    {
        try
        {
            return await pending.Completion.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // A completed request stays with its grant, so a repeated completion is answered with
            // the stored result; an abandoned one is removed.
            if (!pending.Completion.Task.IsCompletedSuccessfully)
                lock (gate)
                    foreach (var state in grantsById.Values)
                        if (state.Requests.TryGetValue(pending.Request.RequestId, out var stored) && ReferenceEquals(stored, pending))
                            state.Requests.Remove(pending.Request.RequestId);
        }
    }

    /// <summary>Digest of the outcome the trace audit event records, bound to its authorization event.</summary>
    private static string ComputeTraceAuditOutcomeSemanticDigest(
        WorkflowDesignerMcpApplicationAuditEvent authorization, WorkflowDesignerMcpPageCompletionRequest completion)
    {
        var text = string.Join("\n", authorization.SemanticDigest, authorization.RequestId.ToString("N"),
            completion.RequestId.ToString("N"), completion.Status, completion.TraceResult?.Status, completion.Code);
        return "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    /// <summary>Ledger failures that leave the outcome retained, with its receipt pending.</summary>
    private static bool IsExpectedApplicationAuditFailure(Exception error) =>
        error is IOException or TimeoutException or UnauthorizedAccessException or System.Data.Common.DbException;

    /// <summary>A designer page's grant for one connection and workflow.</summary>
    private sealed class PageGrant
    {
        public Guid GrantId { get; init; }
        public Guid WorkflowId { get; init; }
        public string ClientId { get; init; }
        public string HostPageKey { get; init; }
        public string PageReference { get; init; }
        public Guid PageInstanceId { get; init; }
        public Guid BrowserSessionId { get; init; }
        public bool LogSharingAllowed { get; init; }
        public DateTimeOffset ExpiresAtUtc { get; init; }
    }

    private sealed class PageGrantState
    {
        public PageGrantState(PageGrant grant) => Grant = grant;
        public PageGrant Grant { get; }
        public bool GrantsStopped { get; set; }
        public bool Stopped { get; set; }
        public bool MaterialStorageRead { get; set; }
        public Guid? ActiveTurnId { get; set; }
        public bool VisibilityConfirmed { get; set; }
        public bool LogReadsApprovedForSession { get; set; }
        public long Sequence { get; set; }
        public PendingLogRead? LogRead { get; set; }
        public CancellationTokenSource? ActivePollTimeout { get; set; }
        public Dictionary<Guid, PendingPageRequest> Requests { get; } = new();
    }

    private sealed class PendingLogRead
    {
        public PendingLogRead(WorkflowDesignerMcpClientIdentity client, int offset, int count, string[]? parts,
            CancellationToken cancellationToken, WorkflowDesignerMcpValuePageRequest? valueRequest)
        {
            Client = client;
            Offset = offset;
            Count = count;
            Parts = parts;
            CancellationToken = cancellationToken;
            ValueRequest = valueRequest;
        }
        public WorkflowDesignerMcpClientIdentity Client { get; }
        public int Offset { get; }
        public int Count { get; }
        public string[]? Parts { get; }
        public CancellationToken CancellationToken { get; }
        public WorkflowDesignerMcpValuePageRequest? ValueRequest { get; }
        public Guid RequestId { get; } = Guid.NewGuid();
        public TaskCompletionSource<WorkflowDesignerMcpLogReadResult> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class PendingPageRequest
    {
        public PendingPageRequest(WorkflowDesignerMcpPageChannelRequest request) => Request = request;
        public WorkflowDesignerMcpPageChannelRequest Request { get; }
        public bool CancellationSignalled { get; set; }
        public WorkflowDesignerMcpPageCompletionRequest? Result { get; set; }
        public TaskCompletionSource<WorkflowDesignerMcpPageCompletionRequest> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}

/// <summary>An extra check a host can place before the page broker asks any page.</summary>
internal interface IWorkflowDesignerMcpPageAccessPolicy
{
    void RequireClient(WorkflowDesignerMcpClientIdentity client);
}
