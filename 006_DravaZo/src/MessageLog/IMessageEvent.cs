using System;

namespace DravaZo.MessageLog
{
    /// <summary>
    /// contract for an event.
    /// </summary>
    internal interface IMessageEvent
    {
        /// <summary>
        /// The instance ref. Derived from the workflow.Instance
        /// </summary>
        public int Instance { get; set; }
        /// <summary>
        /// The function that this root workflow is for
        /// </summary>
        public Guid RootFunctionId { get; set; }
        /// <summary>
        /// The function that this event is for
        /// </summary>
        public Guid FunctionId { get; set; }
    }
}
