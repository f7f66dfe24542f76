/*
 * Defines the trace sinks, the configuration that owns the bounded publisher, and the
 * per-execution context that stamps and publishes events. A publisher exists only when tracing is
 * on and a real sink was given, so with the null sink events are dropped before queuing. The
 * context numbers its events, keeps the first failure message and a lease count, and tracks which
 * workflow instance it is attached to, which the coordinator reads and updates through TryRebind
 * and Detach.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IntegrationHost.Types;

namespace DravaZo.Execution
{
    public sealed class NullWorkflowExecutionTraceSink : IWorkflowExecutionTraceSink
    {
        /// <summary>
        /// Single shared instance; the configuration recognises it by reference to skip creating a
        /// publisher.
        /// </summary>
        public static NullWorkflowExecutionTraceSink Instance { get; } =
            new NullWorkflowExecutionTraceSink();

        private NullWorkflowExecutionTraceSink()
        {
        }

        public void Write(WorkflowExecutionTraceEvent traceEvent)
        {
        }
    }

    /// <summary>
    /// Collects events in memory under a lock so they can be queried by execution after writing.
    /// </summary>
    public sealed class InMemoryWorkflowExecutionTraceSink : IWorkflowExecutionTraceSink
    {
        private readonly object syncRoot = new object();
        private readonly List<WorkflowExecutionTraceEvent> traceEvents =
            new List<WorkflowExecutionTraceEvent>();

        public void Write(WorkflowExecutionTraceEvent traceEvent)
        {
            if (traceEvent == null)
            {
                return;
            }

            lock (syncRoot)
            {
                traceEvents.Add(traceEvent);
            }
        }

        /// <summary>
        /// Matches ExecutionId ordinally and returns a sorted array copy, so callers can iterate it
        /// after the lock is released.
        /// </summary>
        public IReadOnlyList<WorkflowExecutionTraceEvent> GetEvents(string executionId)
        {
            lock (syncRoot)
            {
                return traceEvents
                    .Where(item => string.Equals(item.ExecutionId, executionId, StringComparison.Ordinal))
                    .OrderBy(item => item.Sequence)
                    .ToArray();
            }
        }

        /// <summary>
        /// Groups events by execution id in ordinal order, then by sequence within each execution.
        /// </summary>
        public IReadOnlyList<WorkflowExecutionTraceEvent> GetAllEvents()
        {
            lock (syncRoot)
            {
                return traceEvents
                    .OrderBy(item => item.ExecutionId, StringComparer.Ordinal)
                    .ThenBy(item => item.Sequence)
                    .ToArray();
            }
        }
    }

    public sealed class WorkflowExecutionTraceConfiguration
    {
        public const int DefaultCapacity = 4096;

        /// <summary>
        /// Null when the level is Off or the sink is the null sink; publishing then returns false.
        /// </summary>
        private readonly BoundedWorkflowExecutionTracePublisher publisher;

        public static WorkflowExecutionTraceConfiguration Off { get; } =
            new WorkflowExecutionTraceConfiguration();

        private WorkflowExecutionTraceConfiguration()
        {
            Level = WorkflowExecutionTraceLevel.Off;
            Sink = NullWorkflowExecutionTraceSink.Instance;
        }

        public WorkflowExecutionTraceConfiguration(
            WorkflowExecutionTraceLevel level,
            IWorkflowExecutionTraceSink sink,
            int capacity = DefaultCapacity)
        {
            // Off ignores the sink and skips the capacity check entirely.
            if (level == WorkflowExecutionTraceLevel.Off)
            {
                Level = WorkflowExecutionTraceLevel.Off;
                Sink = NullWorkflowExecutionTraceSink.Instance;
                return;
            }

            if (capacity <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }

            Level = level;
            Sink = sink ?? NullWorkflowExecutionTraceSink.Instance;
            // No publisher is built for the null sink, so no queue or drain work exists for
            // discarded events.
            if (!ReferenceEquals(Sink, NullWorkflowExecutionTraceSink.Instance))
            {
                publisher = new BoundedWorkflowExecutionTracePublisher(Sink, capacity);
            }
        }

        public WorkflowExecutionTraceLevel Level { get; }

        public IWorkflowExecutionTraceSink Sink { get; }

        /// <summary>
        /// Zero when there is no publisher.
        /// </summary>
        public long DroppedEventCount => publisher?.DroppedEventCount ?? 0;

        /// <summary>
        /// False when there is no publisher, the event is null, or the queue is full.
        /// </summary>
        internal bool TryPublish(WorkflowExecutionTraceEvent traceEvent)
        {
            return publisher != null &&
                traceEvent != null &&
                publisher.TryPublish(traceEvent);
        }

        /// <summary>
        /// Returns true at once when there is no publisher, since nothing can be pending.
        /// </summary>
        public bool WaitForDrain(TimeSpan timeout)
        {
            return publisher == null || publisher.WaitForDrain(timeout);
        }
    }

    public sealed class WorkflowExecutionTraceContext
    {
        private readonly WorkflowExecutionTraceConfiguration configuration;
        /// <summary>
        /// Per-context counter; the first recorded event gets 1.
        /// </summary>
        private long sequence;
        private string failureMessage;
        /// <summary>
        /// Starts at 1 for the caller that created the context.
        /// </summary>
        private int leaseCount = 1;

        internal WorkflowExecutionTraceContext(
            WorkflowExecutionTraceConfiguration configuration,
            WorkflowRuntimeExecutionRequest rootRequest,
            WorkflowInstance workflowInstance)
        {
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            RootRequest = rootRequest ?? throw new ArgumentNullException(nameof(rootRequest));
            AttachedWorkflowInstance = workflowInstance
                ?? throw new ArgumentNullException(nameof(workflowInstance));
            // The "N" format gives 32 hex digits with no hyphens.
            ExecutionId = Guid.NewGuid().ToString("N");
        }

        public string ExecutionId { get; }

        public WorkflowExecutionTraceLevel Level => configuration.Level;

        internal WorkflowRuntimeExecutionRequest RootRequest { get; }

        internal WorkflowInstance AttachedWorkflowInstance { get; private set; }

        internal string FailureMessage => Volatile.Read(ref failureMessage) ?? string.Empty;

        public bool IsEnabled(WorkflowExecutionTraceLevel minimumLevel)
        {
            // Compares enum values numerically, so a level is enabled when the configured value is
            // at least the requested one.
            return Level >= minimumLevel;
        }

        internal void Record(
            WorkflowExecutionTraceLevel minimumLevel,
            WorkflowRuntimeExecutionRequest request,
            WorkflowInstance workflowInstance,
            string phase,
            string outcome,
            string detail = "")
        {
            // Missing request or instance skips the record rather than throwing.
            if (Level < minimumLevel || request == null || workflowInstance == null)
            {
                return;
            }

            try
            {
                // The sequence is taken before publishing, so an event refused by a full queue
                // leaves a gap in the numbers.
                var traceEvent = new WorkflowExecutionTraceEvent
                {
                    Sequence = Interlocked.Increment(ref sequence),
                    ExecutionId = ExecutionId,
                    Level = minimumLevel,
                    TimestampUtc = DateTimeOffset.UtcNow,
                    WorkflowId = workflowInstance.Id,
                    WorkflowInstanceId = workflowInstance.InstanceId,
                    SettingId = request.SettingId,
                    Direction = request.Direction == WorkflowExecutionDirection.Inbound
                        ? "inbound"
                        : "outbound",
                    Transport = request.Transport ?? string.Empty,
                    Phase = phase ?? string.Empty,
                    Outcome = outcome ?? string.Empty,
                    Detail = detail ?? string.Empty
                };

                // The result is ignored; refused events show up only in the publisher's dropped
                // count.
                configuration.TryPublish(traceEvent);
            }
            catch
            {
            }
        }

        internal void MarkFailure(string message)
        {
            // Sets only while the field is still null; a null message is stored as empty, which
            // still blocks later messages.
            Interlocked.CompareExchange(ref failureMessage, message ?? string.Empty, null);
        }

        internal void Retain()
        {
            Interlocked.Increment(ref leaseCount);
        }

        internal bool Release()
        {
            // True only for the call that brings the count to zero.
            return Interlocked.Decrement(ref leaseCount) == 0;
        }

        /// <summary>
        /// True when the replacement is the same instance or is now bound to this context; false
        /// for a null replacement or one already bound elsewhere.
        /// </summary>
        internal bool TryRebind(
            WorkflowInstance originalWorkflowInstance,
            WorkflowInstance replacementWorkflowInstance)
        {
            if (replacementWorkflowInstance == null)
            {
                return false;
            }

            if (ReferenceEquals(originalWorkflowInstance, replacementWorkflowInstance))
            {
                return true;
            }

            var existingContext = replacementWorkflowInstance.ExecutionTraceContext;

            if (existingContext != null && !ReferenceEquals(existingContext, this))
            {
                return false;
            }

            // The original is cleared only if it still points to this context, leaving any other
            // context in place.
            if (originalWorkflowInstance != null &&
                ReferenceEquals(originalWorkflowInstance.ExecutionTraceContext, this))
            {
                originalWorkflowInstance.ExecutionTraceContext = null;
            }

            replacementWorkflowInstance.ExecutionTraceContext = this;

            AttachedWorkflowInstance = replacementWorkflowInstance;
            return true;
        }

        /// <summary>
        /// Clears the link only if the attached instance still points here;
        /// AttachedWorkflowInstance itself is kept.
        /// </summary>
        internal void Detach()
        {
            var workflowInstance = AttachedWorkflowInstance;
            if (workflowInstance != null &&
                ReferenceEquals(workflowInstance.ExecutionTraceContext, this))
            {
                workflowInstance.ExecutionTraceContext = null;
            }
        }
    }
}
