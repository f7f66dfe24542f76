using IntegrationHost.Types;
using System;

namespace IntegrationHost.Server
{
    /// <summary>
    /// Signals an error in a workflow designer MCP manage operation.
    /// </summary>
    internal sealed class WorkflowDesignerMcpManageException : InvalidOperationException
    {
        /// <summary>
        /// Creates a manage operation error.
        /// </summary>
        /// <param name="message">The concise operation error.</param>
        public WorkflowDesignerMcpManageException(string message)
            : base(message) { }
    }
}
