using System;
using System.Collections.Generic;

namespace DravaZo.Integrations
{
    /// <summary>
    /// A custom activity: prepared once, processed per message, then committed, rolled back, cancelled or closed.
    /// </summary>
    public interface ICustomActivity
    {
        void Prepare(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
        void Process(IWorkflowInstance workflowInstance, IActivityInstance activityInstance, Dictionary<string, string> parameters);
        void AllFunctionsSucceded(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
        void RollBack(IWorkflowInstance workflowInstance, IActivityInstance activityInstance);
        void Cancel();
        void Close();
    }

    /// <summary>
    /// Trace levels a custom activity can test and write at; the values are those of the host's execution trace levels.
    /// </summary>
    public enum CustomActivityExecutionTraceLevel
    {
        Off = 0,
        Workflow = 1,
        Engineering = 2
    }

    /// <summary>
    /// The execution trace a custom activity may write to.
    /// </summary>
    public interface ICustomActivityExecutionContext
    {
        string ExecutionId { get; }
        CustomActivityExecutionTraceLevel TraceLevel { get; }
        Guid SettingId { get; }
        string Direction { get; }
        string Transport { get; }
        bool IsTraceEnabled(CustomActivityExecutionTraceLevel minimumLevel);
        void Trace(CustomActivityExecutionTraceLevel minimumLevel, string phase, string outcome, string detail = "");
    }
}
