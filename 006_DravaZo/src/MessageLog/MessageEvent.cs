using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.MessageLog
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]

    public class MessageEvent : IMessageEvent
    {
        public MessageEvent(string message, WorkflowInstance workflowInstance, Guid functionId, LogItemStatus status, LogItemDataType dataType) : this()
        {
            Message = message;
            RootFunctionId = workflowInstance.Id;
            FunctionId = functionId;
            Instance = workflowInstance.InstanceId;
            Status = status;
            DataType = dataType;
            AddVariables(workflowInstance);
        }
        public MessageEvent(WorkflowInstance workflowInstance, Guid functionId, LogItemStatus status) : this()
        {
            Message = "";
            RootFunctionId = workflowInstance.Id;
            FunctionId = functionId;
            Instance = workflowInstance.InstanceId;
            Status = status;
            DataType = LogItemDataType.None;
            AddVariables(workflowInstance);
        }


        public MessageEvent()
        {
            Date = DateTime.Now;
        }

        private void AddVariables(WorkflowInstance workflowInstance)
        {
            Variables = workflowInstance.GetLoggerVariables();
        }

        /// <summary>
        /// The workflow instance.
        /// </summary>
        [JsonProperty]
        public int Instance { get; set; }
        /// <summary>
        /// The id of the root function.
        /// </summary>
        [JsonProperty]
        public Guid RootFunctionId { get; set; }
        /// <summary>
        /// The id of the function that is running a workflow.
        /// </summary>
        [JsonProperty]
        public Guid FunctionId { get; set; }
        /// <summary>
        /// The status of the running of the workflow.
        /// </summary>
        [JsonProperty]
        public LogItemStatus Status { get; set; }
        /// <summary>
        /// The date/time that this was logged.
        /// </summary>
        [JsonProperty]
        public DateTime Date { get; set; }
        /// <summary>
        /// The type of information that's being logged.
        /// </summary>
        [JsonProperty]
        public LogItemDataType DataType { get; set; }
        /// <summary>
        /// The transformed message.
        /// </summary>
        [JsonProperty]
        public string Message { get; set; }
        /// <summary>
        /// A list of all of the workflow variables.
        /// </summary>
        [JsonProperty]
        public List<Variable> Variables { get; set; }
    }
}
