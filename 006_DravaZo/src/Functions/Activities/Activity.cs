/*
 * Runs one activity step of a workflow instance. When the activity's setting is also a sender
 * setting, it first builds the outgoing message from the template, emitting binding trace events
 * around that step, and attaches the message as the instance's current activity. It then runs
 * filters, transformers, variable substitution and the sender, in that order. It ends by adding
 * itself to the manager's list of processed functions. Message-log entries are written only when
 * the instance is not a trace execution.
 */
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Activities;
using DravaZo.Functions.Settings.Senders;
using DravaZo.Execution;
using DravaZo.Integrations;
using DravaZo.MessageLog;
using IntegrationHost.Types;
using Newtonsoft.Json;
using System;
using System.Threading;
namespace DravaZo.Functions.Activities
{
    public class Activity : FunctionProvider, IActivity
    {
        public Activity()
        {

        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        public IActivitySetting Setting
        {
            // The cast throws InvalidCastException if the base setting does not implement
            // IActivitySetting.
            get { return (IActivitySetting)baseSetting; }
        }


        public void ProcessActivity(WorkflowInstance workflowInstance)
        {
            // Null for settings that are not senders; such activities skip message building and
            // sending and only run filters, transformers and variable substitution.
            ISenderSetting ss = this.Setting as ISenderSetting;

            if (ss != null)
            {
                if (!workflowInstance.IsTraceExecution)
                {
                    MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, LogItemStatus.Processing));
                }

                var bindingTrace = workflowInstance.ExecutionTraceContext;
                WorkflowRuntimeExecutionRequest bindingTraceRequest = null;

                if (bindingTrace != null
                    && bindingTrace.IsEnabled(WorkflowExecutionTraceLevel.Bindings))
                {
                    // One checkpoint request is created here and passed to the started, completed
                    // and failed records, so all three events refer to the same request object.
                    bindingTraceRequest = SendReceiveManager.CreateTraceCheckpointRequest(bindingTrace, Setting);

                    bindingTrace.Record(
                        WorkflowExecutionTraceLevel.Bindings,
                        bindingTraceRequest,
                        workflowInstance,
                        "binding.started",
                        "started",
                        Setting.Name ?? string.Empty);
                }

                string temp;

                try
                {
                    // A template failure is recorded as a binding failure and then rethrown
                    // unchanged, so the caller still sees the original exception.
                    temp = ss.MessageTemplateRuntimeValue(workflowInstance);
                    if (bindingTraceRequest != null)
                    {
                        bindingTrace.Record(
                            WorkflowExecutionTraceLevel.Bindings,
                            bindingTraceRequest,
                            workflowInstance,
                            "binding.completed",
                            "completed",
                            "");
                    }
                }
                catch (Exception connectionException)
                {
                    if (bindingTraceRequest != null)
                    {
                        bindingTrace.Record(
                            WorkflowExecutionTraceLevel.Bindings,
                            bindingTraceRequest,
                            workflowInstance,
                            "binding.failed",
                            "failed",
                            connectionException.Message);
                    }

                    throw;
                }


                // An empty template still produces a message for Text type; for any other type,
                // for example HL7V2 with an empty result, the activity gets a null message
                // instead.
                if (temp != "" || ss.MessageType == MessageTypes.Text)
                {
                    try
                    {
                        IMessage sendMessage = FunctionHelpers.GetFunctionMessage(temp, ss.MessageType, ss.MessageTypeOptions);
                        workflowInstance.AddActivity(sendMessage, Setting.Id);


                    }
                    catch (Exception ex)
                    {
                        // On a parse failure the raw template output is logged as received data,
                        // followed by the error text, before rethrowing.
                        if (!workflowInstance.IsTraceExecution)
                        {
                            MessageLogger.Instance.AddMessage(new MessageEvent(temp, workflowInstance, this.Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));
                        }

                        if (!workflowInstance.IsTraceExecution)
                        {
                            MessageLogger.Instance.AddMessage(new MessageEvent(ex.Message, workflowInstance, this.Setting.Id, LogItemStatus.Errored, LogItemDataType.Error));
                        }
                        throw;
                    }
                }
                else
                {
                    workflowInstance.AddActivity(null, Setting.Id);
                }
            }

            // A false result ends processing without a log entry. A filtered activity is handled
            // separately below and logged with Filtered status.
            if (!this.Manager.ProcessFilters(Setting.Filters, workflowInstance))
            {
                return;
            }

            if (workflowInstance.CurrentActivityInstance.Filtered)
            {
                if (!workflowInstance.IsTraceExecution)
                {
                    MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance, Setting.Id, LogItemStatus.Filtered));
                }
                return;
            }

            // Guid.Empty means no transformer is configured. A false return from the transformer
            // run stops the step.
            if (Setting.Transformers != Guid.Empty)
            {
                if (!this.Manager.ProcessTransformers(Setting.Transformers, workflowInstance))
                {
                    return;
                }
            }

            if (workflowInstance.Message != null)
            {
                // The instance message must be a FunctionMessage at this point; any other IMessage
                // makes this cast throw.
                FunctionMessage functionMessage = (FunctionMessage)workflowInstance.Message;
                functionMessage.ProcessVariables(workflowInstance);
            }

            // if this is a task/ send then it needs to be processed as part of this function.
            if (ss != null)
            {
                try
                {
                    // Sending happens after filters and transformers so that it uses the
                    // transformed, variable-substituted message.
                    this.Manager.ProcessSender(ss, workflowInstance);
                }
                catch (Exception ex)
                {
                    if (!workflowInstance.IsTraceExecution)
                    {
                        MessageLogger.Instance.AddMessage(new MessageEvent(ex.Message, workflowInstance, this.Setting.Id, LogItemStatus.Errored, LogItemDataType.Error));
                    }

                    throw;
                }
            }

            // Work on a thread named QueueThreadWorker is not added to the per-message processed
            // list.
            if (Thread.CurrentThread.Name != "QueueThreadWorker")
            {
                this.Manager.FunctionsProcessedForCurrentMessage.Add(this);
            }
        }
    }
}
