/*
 * Defines the direction of a traced workflow execution and the fixed phase names used for workflow
 * execution tracing, written as dotted lowercase strings grouped by stage and outcome.
 */
namespace DravaZo.Execution;

public enum WorkflowExecutionDirection
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered or inserted.
    /// </summary>
    Inbound = 0,
    Outbound = 1
}

/// <summary>
/// These are const fields, so their values are copied into calling code at compile time; changing
/// one means rebuilding the callers too.
/// </summary>
public static class WorkflowExecutionTracePhases
{
    /// <summary>
    /// Most stages name a started and a completed phase; execution, binding and activity also have
    /// a failed phase, while filter and transformer have no failed variant.
    /// </summary>
    public const string ExecutionStarted = "execution.started";
    public const string ExecutionCompleted = "execution.completed";
    public const string ExecutionFailed = "execution.failed";
    public const string InboundReceived = "inbound.received";
    public const string BindingStarted = "binding.started";
    public const string BindingCompleted = "binding.completed";
    public const string BindingFailed = "binding.failed";
    public const string FilterStarted = "filter.started";
    public const string FilterCompleted = "filter.completed";
    public const string TransformerStarted = "transformer.started";
    public const string TransformerCompleted = "transformer.completed";
    public const string ActivityStarted = "activity.started";
    public const string ActivityCompleted = "activity.completed";
    public const string ActivitySkipped = "activity.skipped";
    public const string ActivityFailed = "activity.failed";
    /// <summary>
    /// Outbound phases begin with intent rather than started.
    /// </summary>
    public const string OutboundIntent = "outbound.intent";
    public const string OutboundCompleted = "outbound.completed";
    public const string OutboundFailed = "outbound.failed";
    public const string ResponsePrepared = "response.prepared";
    public const string ResponseReceived = "response.received";
    /// <summary>
    /// The only value here that uses a hyphen inside a segment.
    /// </summary>
    public const string ResponseNotCaptured = "response.not-captured";
    public const string TraceIdentityConflict = "trace.identity.conflict";
    /// <summary>
    /// MLLP phases nest deeper, naming the frame or response operation before its outcome.
    /// </summary>
    public const string MllpFrameReceived = "mllp.frame.received";
    public const string MllpFrameWriteStarted = "mllp.frame.write.started";
    public const string MllpFrameWriteCompleted = "mllp.frame.write.completed";
    public const string MllpFrameWriteFailed = "mllp.frame.write.failed";
    public const string MllpResponseReadStarted = "mllp.response.read.started";
    public const string MllpResponseReadCompleted = "mllp.response.read.completed";
    public const string MllpTransportFailed = "mllp.transport.failed";
    public const string TransportOperationStarted = "transport.operation.started";
    public const string TransportOperationCompleted = "transport.operation.completed";
    public const string TransportOperationFailed = "transport.operation.failed";
    /// <summary>
    /// Receiver disposition phases use requested, completed and failed.
    /// </summary>
    public const string ReceiverDispositionRequested = "receiver.disposition.requested";
    public const string ReceiverDispositionCompleted = "receiver.disposition.completed";
    public const string ReceiverDispositionFailed = "receiver.disposition.failed";
}
