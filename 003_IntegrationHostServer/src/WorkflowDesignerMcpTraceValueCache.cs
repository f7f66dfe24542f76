/*
 * Holds trace values in memory for each (workflow, page, browser) triple, all under one lock.
 * Begin registers a fresh run that lasts ten minutes and replaces any earlier run for that triple.
 * Add stores values into a run handle, within a limit on entries per run and a limit on characters
 * across all registered runs. TryGet looks a value up by triple, label and path. Begin and TryGet
 * prune expired runs, but Add does not.
 */
using System.Collections.Concurrent;
using IntegrationHost.Types;

namespace IntegrationHost.Server
{
    internal sealed class WorkflowDesignerMcpTraceValueCache
    {
        internal sealed class Run
        {
            /// <summary>
            /// Keys come from Key, and the values are the original strings.
            /// </summary>
            internal Dictionary<string, string> Values { get; } = new(StringComparer.Ordinal);
            internal IntegrationHost.Types.WorkflowDesignerMcpTraceInputOrigin Origin { get; init; }
            /// <summary>
            /// Holds the running total of stored value lengths, and it grows only when a new key is
            /// actually added.
            /// </summary>
            internal long Characters { get; set; }
            internal DateTimeOffset Expires { get; init; }
        }

        /// <summary>
        /// Counts UTF-16 characters summed over every registered run, not per run.
        /// </summary>
        internal const int MaxRetainedCharacters = 33554432;
        internal const int MaxEntriesPerTrace = 64;
        internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
        internal static WorkflowDesignerMcpTraceValueCache Shared { get; } = new();
        private readonly Func<DateTimeOffset> clock;
        private readonly object gate = new();
        private readonly Dictionary<(Guid, Guid, Guid), Run> runs = new();

        internal WorkflowDesignerMcpTraceValueCache(Func<DateTimeOffset>? clock = null)
        {
            // A clock can be supplied, and otherwise the cache uses UTC now.
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// For example, label "in" and path "a/b" produce "in\na/b".
        /// </summary>
        internal static string Key(string label, string path) => label + "\n" + path;

        internal Run Begin(Guid workflow, Guid page, Guid browser, WorkflowDesignerMcpTraceInputOrigin origin)
        {
            Run run = new() { Origin = origin, Expires = clock() + Lifetime };
            lock (gate)
            {
                Prune();
                // Any previous run for the same triple is dropped along with its values.
                runs[(workflow, page, browser)] = run;
            }

            return run;
        }

        /// <summary>
        /// A run that was replaced or pruned still accepts values here, but it is not counted in
        /// the total and TryGet can no longer reach it.
        /// </summary>
        internal void Add(Run run, string label, string path, string original)
        {
            if (run == null || original == null)
            {
                return;
            }

            lock (gate)
            {
                if (run.Values.Count >= MaxEntriesPerTrace)
                {
                    return;
                }

                // Expired runs that are not yet pruned still count toward this total.
                long total = runs.Values.Sum(item => item.Characters);
                // For example, with a total of 33554400 a value of length 40 gives 33554440, which
                // exceeds the limit, so the value is silently skipped.
                if (total + original.Length > MaxRetainedCharacters)
                {
                    return;
                }

                // On a duplicate label and path, the first value is kept and the character count
                // is left unchanged.
                if (run.Values.TryAdd(Key(label, path), original))
                {
                    run.Characters += original.Length;
                }
            }
        }

        internal bool TryGet(
            Guid workflow,
            Guid page,
            Guid browser,
            string label,
            string path,
            out string? value,
            out IntegrationHost.Types.WorkflowDesignerMcpTraceInputOrigin origin)
        {
            value = null;
            origin = default;
            lock (gate)
            {
                Prune();
                if (!runs.TryGetValue((workflow, page, browser), out Run? run) ||
                    !run.Values.TryGetValue(Key(label, path), out value))
                {
                    // On a miss, value stays null and origin stays default.
                    return false;
                }

                origin = run.Origin;
                return true;
            }
        }

        private void Prune()
        {
            DateTimeOffset now = clock();
            // Runs are expired once Expires is at or before now. The keys are copied with ToArray
            // so the removal loop runs over a fixed list.
            foreach ((Guid Workflow, Guid Page, Guid Browser) expired in runs.Where(item => item.Value.Expires <= now)
                .Select(item => item.Key).ToArray())
            {
                runs.Remove(expired);
            }
        }
    }
}
