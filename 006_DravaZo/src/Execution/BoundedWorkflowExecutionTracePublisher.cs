/*
 * Buffers trace events in a bounded lock-free queue and writes them to a sink from at most one
 * thread-pool work item at a time. TryPublish reserves a slot by raising queuedCount before
 * enqueueing, so no more than capacity events are reserved at once, and refused events are counted
 * as dropped. The drainScheduled flag keeps a second drain from starting while one is queued or
 * running. WaitForDrain polls both counters until they reach zero or the deadline passes.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace DravaZo.Execution
{
    internal sealed class BoundedWorkflowExecutionTracePublisher
    {
        /// <summary>
        /// Upper bound on events reserved at once, counting queued events and the one being
        /// written.
        /// </summary>
        private readonly int capacity;
        private readonly IWorkflowExecutionTraceSink sink;
        private readonly ConcurrentQueue<IntegrationHost.Types.WorkflowExecutionTraceEvent> queue =
            new ConcurrentQueue<IntegrationHost.Types.WorkflowExecutionTraceEvent>();
        /// <summary>
        /// Raised in TryPublish and lowered only after sink.Write returns or throws, so zero means
        /// every accepted event has finished writing.
        /// </summary>
        private int queuedCount;
        /// <summary>
        /// 1 while a drain work item is queued or running, 0 otherwise.
        /// </summary>
        private int drainScheduled;
        private long droppedEventCount;

        internal BoundedWorkflowExecutionTracePublisher(
            IWorkflowExecutionTraceSink sink,
            int capacity)
        {
            this.sink = sink;
            this.capacity = capacity;
        }

        internal long DroppedEventCount => Interlocked.Read(ref droppedEventCount);

        internal bool TryPublish(IntegrationHost.Types.WorkflowExecutionTraceEvent traceEvent)
        {
            // Reserve first, check second: with capacity 2 and two events reserved, a third caller
            // sees 3 > 2, undoes its increment and is refused.
            var queued = Interlocked.Increment(ref queuedCount);
            if (queued > capacity)
            {
                Interlocked.Decrement(ref queuedCount);
                Interlocked.Increment(ref droppedEventCount);
                return false;
            }

            queue.Enqueue(traceEvent);
            ScheduleDrain();
            return true;
        }

        internal bool WaitForDrain(TimeSpan timeout)
        {
            // Deadline in Stopwatch ticks; a 0.5 second timeout at a frequency of 10,000,000 adds
            // 5,000,000 ticks.
            var deadline = Stopwatch.GetTimestamp() +
                (long)(timeout.TotalSeconds * Stopwatch.Frequency);
            var spinWait = new SpinWait();

            // The flag is checked too, so a drain that has written everything but not yet cleared
            // its flag still counts as busy.
            while (Volatile.Read(ref queuedCount) != 0 || Volatile.Read(ref drainScheduled) != 0)
            {
                if (Stopwatch.GetTimestamp() >= deadline)
                {
                    return false;
                }

                // Spin briefly first, then sleep 1 ms per round once further spinning would yield
                // the thread.
                if (spinWait.NextSpinWillYield)
                {
                    Thread.Sleep(1);
                }
                else
                {
                    spinWait.SpinOnce();
                }
            }

            return true;
        }

        private void ScheduleDrain()
        {
            // Only the caller that moves the flag from 0 to 1 queues a work item; the others rely
            // on that drain.
            if (Interlocked.CompareExchange(ref drainScheduled, 1, 0) != 0)
            {
                return;
            }

            try
            {
                ThreadPool.QueueUserWorkItem(DrainCallback, this);
            }
            catch
            {
                // Clearing the flag lets later publishes try scheduling again; events already
                // queued are discarded and counted as dropped.
                Volatile.Write(ref drainScheduled, 0);
                DropQueuedEvents();
            }
        }

        private void Drain()
        {
            while (true)
            {
                while (queue.TryDequeue(out var traceEvent))
                {
                    try
                    {
                        // Sink exceptions are swallowed so one failed write does not stop the
                        // drain; the finally still releases the slot.
                        sink.Write(traceEvent);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        Interlocked.Decrement(ref queuedCount);
                    }
                }

                // Clearing the flag and then re-checking the queue picks up events enqueued while
                // the flag was still 1, whose ScheduleDrain calls returned without queuing work;
                // if another thread claims the flag first, that drain handles them.
                Volatile.Write(ref drainScheduled, 0);
                if (queue.IsEmpty || Interlocked.CompareExchange(ref drainScheduled, 1, 0) != 0)
                {
                    return;
                }
            }
        }

        private void DropQueuedEvents()
        {
            while (queue.TryDequeue(out _))
            {
                Interlocked.Decrement(ref queuedCount);
                Interlocked.Increment(ref droppedEventCount);
            }
        }

        /// <summary>
        /// Shared static callback; the publisher instance is passed in as the work item's state.
        /// </summary>
        private static readonly WaitCallback DrainCallback = state =>
            ((BoundedWorkflowExecutionTracePublisher)state).Drain();
    }
}
