using System;

namespace DravaZo.MessageLog
{
    /// <summary>
    /// Specifically logs errors. Also, places errors on the errors tab.
    /// </summary>
    public class ErrorEvent : MessageEvent
    {
        public ErrorEvent(string message, Guid rootFunctionId, int rootFunctionInstanceId, Guid functionId,
            string error) 
        {
            Message = message;
            RootFunctionId = rootFunctionId;
            FunctionId = functionId;
            Error = error;
            Instance = rootFunctionInstanceId;
        }

        public string Error { get; set; }
    }
}
