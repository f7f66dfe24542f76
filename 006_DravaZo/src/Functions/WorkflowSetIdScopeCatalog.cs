/*
 * Holds a fixed table of rules, one for each segment header, that decides where a repeated segment
 * belongs. Callers pass a stack of WorkflowSetIdContextFrame entries, each a header plus an
 * instance number, which is searched from its last entry backwards. ResolveContextKeepCount finds
 * how many frames to keep, up to and including the nearest context owner. TryCreateScopeKey names
 * the owner instance, or the root, that a segment is scoped under. Blank or unknown headers get an
 * empty rule, so they keep no frames and produce no key.
 */
namespace DravaZo.Functions
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One entry on the context stack: a segment header and the instance number used in scope keys.
    /// </summary>
    internal readonly struct WorkflowSetIdContextFrame
    {
        public WorkflowSetIdContextFrame(
            string header,
            int instanceId)
        {
            Header = header;
            InstanceId = instanceId;
        }

        public string Header { get; }
        public int InstanceId { get; }
    }

    /// <summary>
    /// ContextOwners controls how many frames are kept, ScopeOwners controls key creation, and
    /// AllowRootScope allows a "|ROOT" key when no scope owner is found.
    /// </summary>
    internal readonly struct WorkflowSetIdRule
    {
        public WorkflowSetIdRule(
            IReadOnlyList<string> contextOwners,
            IReadOnlyList<string> scopeOwners,
            bool allowRootScope)
        {
            ContextOwners = contextOwners;
            ScopeOwners = scopeOwners;
            AllowRootScope = allowRootScope;
        }

        public IReadOnlyList<string> ContextOwners { get; }
        public IReadOnlyList<string> ScopeOwners { get; }
        public bool AllowRootScope { get; }
    }

    internal static class WorkflowSetIdScopeCatalog
    {
        /// <summary>
        /// The fallback rule for unknown or blank headers: no owners and no root scope.
        /// </summary>
        private static readonly WorkflowSetIdRule EmptyRule = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), false);
        /// <summary>
        /// Header matching ignores case. The order of owners in each list sets their priority.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, WorkflowSetIdRule> Rules = new Dictionary<string, WorkflowSetIdRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["PID"] = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), true),
            ["NK1"] = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), true),
            ["PV1"] = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), true),
            ["ORC"] = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), false),
            ["OBR"] = new WorkflowSetIdRule(new[] { "ORC" }, Array.Empty<string>(), true),
            ["SPM"] = new WorkflowSetIdRule(new[] { "OBR", "ORC" }, Array.Empty<string>(), false),
            ["OBX"] = new WorkflowSetIdRule(new[] { "SPM", "OBR", "ORC" }, new[] { "OBR", "SPM" }, false),
            ["NTE"] = new WorkflowSetIdRule(new[] { "OBX", "OBR", "RXR", "RXA", "ORC" }, new[] { "OBX", "OBR", "RXA", "ORC" }, false),
            ["RXA"] = new WorkflowSetIdRule(new[] { "ORC" }, new[] { "ORC" }, true),
            ["RXR"] = new WorkflowSetIdRule(new[] { "RXA", "ORC" }, new[] { "RXA", "ORC" }, false),
            ["AIS"] = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), true),
            ["AIL"] = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), true),
            ["AIP"] = new WorkflowSetIdRule(Array.Empty<string>(), Array.Empty<string>(), true)
        };

        /// <summary>
        /// Blank or whitespace headers never have a rule.
        /// </summary>
        internal static bool HasRule(string segmentHeader)
        {
            return !string.IsNullOrWhiteSpace(segmentHeader) && Rules.ContainsKey(segmentHeader);
        }

        /// <summary>
        /// Owners are tried in list order, and the first owner found anywhere in the stack wins,
        /// even if a lower-priority owner is nearer the top. For OBX with the stack [ORC, OBR,
        /// SPM], SPM at index 2 gives 3. With [ORC, OBR], OBR at index 1 gives 2. With no owner
        /// present, the result is 0.
        /// </summary>
        internal static int ResolveContextKeepCount(
            string segmentHeader,
            IReadOnlyList<WorkflowSetIdContextFrame> contextStack)
        {
            WorkflowSetIdRule rule = GetRule(segmentHeader);
            foreach (string ownerHeader in rule.ContextOwners)
            {
                for (int index = contextStack.Count - 1; index >= 0; index--)
                {
                    if (string.Equals(contextStack[index].Header, ownerHeader, StringComparison.OrdinalIgnoreCase))
                    {
                        return index + 1;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// For OBX with the stack [ORC#1, OBR#2], the key is "OBX|OBR#2". PID with any stack gives
        /// "PID|ROOT". OBX with no OBR or SPM frame returns false with an empty key. The key keeps
        /// the header casing exactly as the caller and the frames supplied it.
        /// </summary>
        internal static bool TryCreateScopeKey(
            string segmentHeader,
            IReadOnlyList<WorkflowSetIdContextFrame> contextStack,
            out string scopeKey)
        {
            WorkflowSetIdRule rule = GetRule(segmentHeader);
            foreach (string ownerHeader in rule.ScopeOwners)
            {
                for (int index = contextStack.Count - 1; index >= 0; index--)
                {
                    WorkflowSetIdContextFrame frame = contextStack[index];
                    if (string.Equals(frame.Header, ownerHeader, StringComparison.OrdinalIgnoreCase))
                    {
                        scopeKey = $"{segmentHeader}|{frame.Header}#{frame.InstanceId}";
                        return true;
                    }
                }
            }

            if (rule.AllowRootScope)
            {
                scopeKey = segmentHeader + "|ROOT";
                return true;
            }

            scopeKey = string.Empty;
            return false;
        }

        /// <summary>
        /// Returns EmptyRule for blank input, which also keeps null away from the dictionary
        /// lookup.
        /// </summary>
        private static WorkflowSetIdRule GetRule(string segmentHeader)
        {
            if (string.IsNullOrWhiteSpace(segmentHeader))
            {
                return EmptyRule;
            }

            return Rules.TryGetValue(segmentHeader, out WorkflowSetIdRule rule) ? rule : EmptyRule;
        }
    }
}
