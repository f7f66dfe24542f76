/*
 * Distinct InvalidOperationException subtype carrying only a message, so handlers can catch it
 * separately.
 */
using System;

namespace DravaZo.Execution
{
    internal sealed class WorkflowTracePolicyException : InvalidOperationException
    {
        internal WorkflowTracePolicyException(string message) : base(message)
        {
        }
    }
}
