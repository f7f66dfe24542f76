using System;
using System.Collections.Generic;

namespace DravaZo.MessageLog
{
    /// <summary>
    /// A log entry of a message event
    /// </summary>
    public interface ILogItem
    {
        /// <summary>
        /// Unique Id for this log item entry
        /// </summary>
        public Guid Id { get; set; }
        /// <summary>
        /// The message that was sent
        /// </summary>
        public string? SourceMessage { get; set; }
        /// <summary>
        /// The message that was received
        /// </summary>
        public string? ResponseMessage { get; set; }
        /// <summary>
        /// THe error message if not successful
        /// </summary>
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// The status
        /// </summary>
        public LogItemStatus Status { get; set; }
        /// <summary>
        /// The time that this message was started
        /// </summary>
        public DateTime StartDate { get; set; }
        /// <summary>
        /// The time that this message completed
        /// </summary>
        public DateTime CompletedDate { get; set; }
        /// <summary>
        /// The list of variables in use for this outgoing message
        /// </summary>
        public List<Variable> Variables { get; set; }
        /// <summary>
        /// The activities associated to this LogItem 
        /// </summary>
        public Dictionary<Guid, ActivityLogItem> Activities { get; set; }
        /// <summary>
        /// The instance ref. Derived from the workflow.Instance
        /// </summary>
        public int Instance { get; set; }
    }
}
