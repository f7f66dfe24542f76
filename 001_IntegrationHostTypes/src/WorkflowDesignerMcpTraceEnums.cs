namespace IntegrationHost.Types
{
    public enum WorkflowExecutionTraceLevel
    {
        Off = 0,
        Workflow = 1,
        Engineering = 2,
        // The runtime's finer level names, ordered on the two tracing depths (Level >= minimum is compared).
        Basic = Workflow,
        Summary = Workflow,
        Normal = Workflow,
        Standard = Workflow,
        Information = Workflow,
        Events = Workflow,
        Bindings = Engineering,
        Detailed = Engineering,
        Verbose = Engineering,
        Diagnostic = Engineering
    }

    public enum WorkflowTraceScriptedResponseCaptureState
    {
        /// <summary>
        /// The page has not positively proven either a truthful wait state or
        /// a response-mode selection, so a retained value must not be used.
        /// </summary>
        Unspecified = 0,
        Captured = 1,
        NotCaptured = 2
    }

    public enum WorkflowTraceRestrictedCodeSourceKind
    {
        /// <summary>
        /// Raw text supplied specifically for this trace. It has no runtime
        /// policy identity to inherit.
        /// </summary>
        TraceCode = 0,
        /// <summary>
        /// Runtime source that must first verify the exact policy-owned
        /// source hash, UTF-8 byte count, version, and accepted status.
        /// </summary>
        RuntimeCode = 1
    }
}
