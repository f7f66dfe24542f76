/*
 * Holds the user's standing guidance for the AI assistant: default binding and logic styles,
 * consent flags, a repair-attempt cap and free-text rules. A versioned request wraps it and
 * carries both the new and the expected preferences.
 */
using System;

namespace IntegrationHost.Types
{
    /// <summary>
    /// Provider-neutral guidance that an MCP client applies while constructing workflow designs.
    /// These preferences select between already supported Workflow Designer features only.
    /// </summary>
    public sealed class WorkflowDesignerMcpPreferences
    {
        /// <summary>
        /// These are the bounds for Rules, declared for callers. The Rules property stores whatever
        /// array it is given.
        /// </summary>
        public const int MaximumRuleLength = 240;
        public const int MaximumRules = 20;
        /// <summary>
        /// A new instance starts at 8, inside the declared range of 2 to 32. The setter stores any
        /// int as given, so a value such as 40 stays 40 unless a caller limits it.
        /// </summary>
        public const int DefaultTraceRepairAttemptLimit = 8;
        public const int MinimumTraceRepairAttemptLimit = 2;
        public const int MaximumTraceRepairAttemptLimit = 32;

        /// <summary>Existing service-wide default used when one proposal omits an explicit binding style.</summary>
        public WorkflowDesignerMcpBindingStyle BindingStyle { get; set; }

        /// <summary>Existing service-wide default used when a repair omits an explicit logic style.</summary>
        public WorkflowDesignerMcpLogicStyle LogicStyle { get; set; }

        /// <summary>A standing explicit consent to change committed workflows while the service is running.</summary>
        public bool AllowClosedWorkflowEdits { get; set; }

        /// <summary>The local trace adapter must summarize trace facts without sending log values to the AI client.</summary>
        public bool NeverSendLogDataToAi { get; set; }

        /// <summary>
        /// Maximum repeats of one trace-backed proposal-and-testing cycle before the
        /// authoring client stops and reports the remaining diagnostic uncertainty.
        /// </summary>
        public int TraceRepairAttemptLimit { get; set; } = DefaultTraceRepairAttemptLimit;

        /// <summary>
        /// Non-executable planning guidance, such as notification preference or a routing policy.
        /// A matching transform-step note can explain an existing Transform observation,
        /// but still cannot prove, authorize, or infer an intended business meaning.
        /// Existing message, column, repetition, and static-distinction bindings are connectivity facts only: they
        /// identify no source value, field meaning, deduplication selection rule,
        /// data type, unit, representation, empty-value meaning, or transform.
        /// </summary>
        public string[] Rules { get; set; } = Array.Empty<string>();
    }

    /// <summary>Host-owned, versioned preferences that replace the previous standing authorization.</summary>
    public sealed class WorkflowDesignerMcpPreferencesRequest
    {
        /// <summary>
        /// Starts at 4, a schema number separate from the read-only contracts' version 2. Both
        /// preference properties have no initializer and start null.
        /// </summary>
        public int SchemaVersion { get; set; } = 4;
        public WorkflowDesignerMcpPreferences Preferences { get; set; }
        public WorkflowDesignerMcpPreferences ExpectedPreferences { get; set; }
    }
}
