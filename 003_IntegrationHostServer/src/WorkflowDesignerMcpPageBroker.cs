/*
 * Connects an MCP client to a workflow page open in the designer for trace previews and log reads.
 * A page's trace-preview completion becomes a trace-outcome audit event that is linked to its
 * authorization event and appended to the durable application ledger. A log read is parked on a
 * matching page grant, where the page can complete it, and the caller waits at most two minutes. A
 * trace preview is sent as a page request, and caller cancellation is passed to the page as a
 * signal. The `gate` lock guards `grantsById` and every grant's fields.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using IntegrationHost.Types;

namespace IntegrationHost.Server
{
    public sealed partial class WorkflowDesignerMcpPageBroker
    {
        public async Task CompleteAndAuditAsync(
            WorkflowDesignerMcpPageCompletionRequest completion,
            WorkflowDesignerMcpApplicationAuditEvent authorization)
        {
            // If a result is already stored for this grant and request, it replaces the incoming
            // completion, so the audit follows the stored outcome.
            lock (gate)
            {
                if (grantsById.TryGetValue(completion.GrantId, out var grant) &&
                    grant.Requests.TryGetValue(completion.RequestId, out var previous) && previous.Result is not null)
                    completion = previous.Result;
            }
            // A successful completion counts as trace.completed only when the trace itself reports
            // Completed, and as trace.blocked otherwise. Cancelled maps to trace.cancelled, and
            // every other status maps to trace.failed.
            var action = completion.Status switch
            {
                WorkflowDesignerMcpPageCompletionStatus.Completed =>
                    completion.TraceResult?.Status == WorkflowDesignerMcpTraceStatus.Completed
                        ? "trace.completed"
                        : "trace.blocked",
                WorkflowDesignerMcpPageCompletionStatus.Cancelled => "trace.cancelled",
                _ => "trace.failed"
            };
            var traceProjection = WorkflowDesignerMcpApplicationAuditEvent.FromLinkedEvent(
                WorkflowDesignerMcpApplicationAuditEventKind.TraceOutcome,
                authorization,
                action,
                ComputeTraceAuditOutcomeSemanticDigest(authorization, completion));
            // The append ignores caller cancellation. Expected ledger failures are rethrown as
            // `InvalidOperationException` with the original error inside, and any other exception
            // passes through unchanged.
            try { await applicationAuditLedger.AppendAsync(traceProjection, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception error) when (IsExpectedApplicationAuditFailure(error))
            {
                throw new InvalidOperationException(
                    "The completed Trace outcome is retained but its durable audit receipt is pending.", error);
            }
        }
        public async Task<WorkflowDesignerMcpLogReadResult> ReadLogsAsync(
            Guid workflowId,
            WorkflowDesignerMcpClientIdentity client,
            CancellationToken cancellationToken,
            int offset = 0,
            int count = 200,
            string[]? parts = null,
            WorkflowDesignerMcpValuePageRequest? valueRequest = null)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The two-minute limit is added on top of the caller's token. The catch filter below
            // uses this to tell a timeout apart from caller cancellation.
            linked.CancelAfter(TimeSpan.FromMinutes(2));
            var pendingRead = new PendingLogRead(client, offset, count, parts, linked.Token, valueRequest);
            PageGrantState? state;
            lock (gate)
            {
                // Cancellation, access checks and pruning all run under the lock, before any grant
                // is chosen.
                linked.Token.ThrowIfCancellationRequested();
                RequireLogSharing(client.ClientId);
                AccessPolicy?.RequireClient(client);
                RequireLogOwnerAccess(client, workflowId);
                PruneExpiredUnderLock();
                // Stopped grants only need the same workflow and client. Active grants must also
                // have read material storage, have no active turn, and either use the
                // browser-capable log-watch host page or have confirmed visibility. Stopped grants
                // are kept so the error can tell the user to resume.
                var candidates = grantsById.Values.Where(candidate =>
                        candidate.GrantsStopped
                            ? candidate.Grant.WorkflowId == workflowId && candidate.Grant.ClientId == client.ClientId
                            : candidate.Grant.WorkflowId == workflowId &&
                              candidate.Grant.ClientId == client.ClientId &&
                              candidate.MaterialStorageRead && !candidate.ActiveTurnId.HasValue &&
                              (candidate.Grant.HostPageKey == WorkflowDesignerMcpPageBroker.BrowserCapableLogWatchHostPageKey || candidate.VisibilityConfirmed))
                    .ToArray();
                // The first candidate that is not stopped is used. If every candidate is stopped,
                // the user gets the resume message instead of the open-the-workflow message.
                state = candidates.FirstOrDefault(candidate => !candidate.Stopped);
                if (state is null)
                {
                    if (candidates.Length != 0) throw new ModelContextProtocol.McpException("MCP was stopped by the user. Wait for the user to resume MCP in the designer before retrying.");
                    throw new ModelContextProtocol.McpException("Open this workflow in the Workflow Designer and enable MCP for this connection, then retry read_logs.");
                }
                GetClientGrantUnderLock(client, state.Grant.PageReference, false);
                // Each page allows only one log read at a time. A second concurrent read is
                // rejected, not queued.
                if (state.LogRead is not null) throw new ModelContextProtocol.McpException("Wait for the current log read on this workflow page to finish.");
                state.LogRead = pendingRead;
                state.ActivePollTimeout?.Cancel();
            }
            try
            {
                var completion = pendingRead.Completion.Task.WaitAsync(linked.Token);
                return await completion.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new ModelContextProtocol.McpException("The designer did not approve the log read in time. Open this workflow in the Workflow Designer, enable MCP, and retry.");
            }
            finally
            {
                lock (gate)
                {
                    // The slot is cleared only if it still holds this read. `TrySetCanceled` has
                    // no effect once the page has completed it.
                    if (ReferenceEquals(state.LogRead, pendingRead)) state.LogRead = null;
                    pendingRead.Completion.TrySetCanceled(linked.Token);
                }
            }
        }

        public async Task<WorkflowDesignerMcpPageCompletionRequest> PreviewTraceAsync(
            WorkflowDesignerMcpClientIdentity client,
            string pageReference,
            Guid turnId,
            Guid requestId,
            WorkflowDesignerMcpTracePageInput input,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(input);
            // The input is checked before anything is sent to the page.
            ValidatePreviewTraceInput(input, false);
            // The request is sent with `CancellationToken.None`, so caller cancellation does not
            // abort the send itself.
            var pending = SendRequestCoreAsync(
                client, pageReference, WorkflowDesignerMcpPageRequestKind.Trace,
                turnId, requestId, WorkflowDesignerMcpPageTurnDisposition.Created,
                null, null, null, null, null, null, CancellationToken.None,
                null, null, null, null, null, input,
                null, null, null, null, null, null, null, null, null, null, null, null,
                false, null, null, null, false, null, null);
            // Caller cancellation instead signals the page for this turn and request. The
            // registration is disposed when the wait ends.
            using var registration = cancellationToken.Register(() => SignalTraceCancellation(
                client, pageReference, turnId, requestId));
            return await WaitForCompletionAsync(pending, cancellationToken).ConfigureAwait(false);
        }
    }
}
