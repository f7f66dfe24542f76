/*
 * Produces an empty message on a fixed interval, as a polling state machine driven by repeated
 * FunctionGetNext calls. timerCompleted says whether a message is due. When it is due, the call
 * builds the message, raises MessageReceived with optional execution tracing, runs the configured
 * transformers and schedules nextSendTime. Otherwise the call waits for that time and sets
 * Pending. iterations counts fired messages, so the receiver can finish after a set number.
 */
using System;
using System.Threading;
using Newtonsoft.Json.Linq;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.Integrations;
using DravaZo.Functions;
using DravaZo.MessageLog;
using System.Collections.Concurrent;
using IntegrationHost.Types;

namespace DravaZo.Functions.Receivers
{
    public class Timer : Receiver
    {
        #region Private Local Variables
        private int iterations;
        /// <summary>
        /// Starts true, so the first FunctionGetNext call fires immediately instead of waiting one
        /// interval.
        /// </summary>
        private bool timerCompleted = true;
        private DateTime nextSendTime=DateTime.Now;
        #endregion

        #region Constructors       
        public Timer()
        {

        }
        #endregion

        public Settings.Receivers.ITimerReceiverSetting Setting {  get {  return (Settings.Receivers.ITimerReceiverSetting)this.baseSetting; } }


        #region Protected Abstract Function Implementation    
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        protected override void FunctionClosed()
        {
            base.FunctionClosed();
        }
        #endregion


        #region Public Event Implementation     
        public override event MessageReceivedEventHandler MessageReceived;
        #endregion

        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            // With FilterIfAnyActivityIsFiltered set, a single filtered activity marks the whole
            // workflow filtered before the base completion runs.
            if (this.Setting.FilterIfAnyActivityIsFiltered)
            {
                bool anyActivityFiltered = false;
                foreach (var activity in workflowInstance.Activities)
                {
                    if (activity.Filtered)
                    {
                        anyActivityFiltered = true;
                        break;
                    }
                }

                if (anyActivityFiltered)
                {
                    workflowInstance.Filtered = true;
                }
            }

            base.FunctionAllFunctionsSucceded(workflowInstance);
        }

        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            Pending = false;

            if (timerCompleted)
            {
                timerCompleted = false;
                iterations += 1;
                workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage("".ToString(),Setting.MessageType, this.Setting.MessageTypeOptions), this.Setting.Id);
                MessageLogger.Instance.AddMessage(new MessageEvent("",workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));

                // Raise MessageReceived function
                var traceContext = this.BeginReceiverExecutionTrace(workflowInstance, out var executionRequest, out var ownsTrace);
                try
                {
                    if (traceContext == null)
                    {
                        MessageReceived?.Invoke(this, ref workflowInstance);
                    }
                    else
                    {
                        this.InvokeMessageReceived(MessageReceived, ref workflowInstance, traceContext, executionRequest);
                    }
                    // Skipped when no transformer set is configured (an empty Guid) or when the
                    // transformers are marked unavailable.
                    if (Setting.Transformers != Guid.Empty && !Setting.TransformersNotAvailable)
                    {
                        this.Manager.ProcessTransformers(Setting.Transformers, workflowInstance);
                    }
                }
                finally
                {
                    // Runs in finally, so the trace is closed even if a handler or transformer
                    // throws.
                    this.CompleteReceiverExecutionTrace(traceContext, executionRequest, workflowInstance, ownsTrace);
                }

                // Set End of Processing
                if (Setting.EndAfterProcessing)
                {
                    // With Iterations set to 3, for example, the third fired message sets
                    // Finished. Without EndAfterProcessing the timer is never finished here.
                    if (iterations >= Setting.Iterations)
                    {
                        Finished = true;
                    };
                }
                // The interval is measured from the end of processing, so slow handlers lengthen
                // the gap between messages.
                nextSendTime = DateTime.Now + Setting.Interval;
            }
            else
            {
                if (nextSendTime <= DateTime.Now)
                {
                    // The interval has elapsed, so the next call fires. nextSendTime is set here
                    // too, but it is set again after that message has been processed.
                    timerCompleted = true;
                    nextSendTime = DateTime.Now + Setting.Interval;
                    Pending = true;
                }
                else
                {
                    // The 10 ms sleep limits how often this not-yet-due branch returns.
                    System.Threading.Thread.Sleep(10);
                    Pending = true;
                }
            }
        }
    }
}
