using DravaZo.Execution;
using DravaZo.Extensions;
using DravaZo.Functions.Senders;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Activities;
using DravaZo.MessageLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DravaZo.Functions.Activities
{
    /// <summary>
    /// Runs an installed extension activity in its provider: the provider session is prepared on first use,
    /// called for each message with the activity's parameters, told of success or rollback, and closed with the workflow.
    /// </summary>
    public class CustomActivityContainer : Sender
    {
        private ProcessCustomActivity customActivity;

        public CustomActivityContainerSetting Setting
        {
            get { return (CustomActivityContainerSetting)baseSetting; }
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));

            ActivityInstance activityInstance = (ActivityInstance)workflowInstance.CurrentActivityInstance;
            if (Setting.OutMessage != null && !Setting.ResponseNotAvailable)
            {
                // The provider fills in the response it declares, starting from the response template.
                MessageTypes responseType = Setting.ResponseMessageType == MessageTypes.Unknown ? Setting.MessageType : Setting.ResponseMessageType;
                activityInstance.ResponseMessage = FunctionHelpers.GetFunctionMessage(Setting.ResponseMessageTemplateRuntimeValue(workflowInstance) ?? string.Empty, responseType, Setting.MessageTypeOptions);
            }

            if (customActivity == null)
            {
                ProcessCustomActivity prepared = new ProcessCustomActivity(Setting);
                prepared.Prepare(workflowInstance, activityInstance);
                customActivity = prepared;
            }

            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (CustomActivityParameter parameter in Setting.Parameters?.Values ?? Enumerable.Empty<CustomActivityParameter>())
            {
                if (string.IsNullOrWhiteSpace(parameter?.ParameterName))
                {
                    continue;
                }
                parameters[parameter.ParameterName] = parameter.AllowVariableBinding && parameter.Value != null
                    ? CustomActivityParameter.GetTheValue(workflowInstance, parameter.Value)
                    : parameter.Value;
            }

            customActivity.Process(workflowInstance, activityInstance, parameters);

            if (activityInstance.ResponseMessage != null)
            {
                MessageLogger.Instance.AddMessage(new MessageEvent(activityInstance.ResponseMessage.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Response));
            }
            MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, LogItemStatus.Completed));
        }

        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            customActivity?.AllFunctionsSucceded(workflowInstance, workflowInstance.Activities.LastOrDefault(activity => activity.Id == Setting.Id));
        }

        protected override void FunctionRollBack(WorkflowInstance workflowInstance)
        {
            customActivity?.RollBack(workflowInstance, workflowInstance.Activities.LastOrDefault(activity => activity.Id == Setting.Id));
        }

        protected override void FunctionCanceled()
        {
            customActivity?.Cancel();
        }

        protected override void FunctionClosed()
        {
            ProcessCustomActivity closing = customActivity;
            customActivity = null;
            closing?.Close();
        }
    }
}
