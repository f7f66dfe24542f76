/*
 * Sends HL7 v2 messages over MLLP from the editor and turns the acknowledgement into a received
 * message. FunctionPrepare fetches the automatic-send and source-provider settings for this
 * connection before the MLLP sender prepares itself. FunctionAutomaticSend then positions a lazily
 * created source provider, optionally expands variables in the message, and sends.
 * FunctionSendCore lets the base MLLP sender do the exchange, then parses any response on the
 * environment's invoker. It raises that response through the manager when the setting for its
 * acknowledgement code is on.
 */
using System;
using System.Threading;
using System.Linq;
using DravaZo.Functions.Settings;
using DravaZo.Functions; using DravaZo.Functions.Senders;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


using DravaZo.Functions.Settings.EditorSendingBehaviours;
using DravaZo.Functions.SourceProviders;
using DravaZo.Execution;

namespace DravaZo.Functions.EditorSendingBehaviours
{
    public class HL7V2MLLPEditorSendingBehaviour : MLLPSender, IEditorSendingBehaviour
    {
        
        IAutomaticSendSetting autoSettings;
        ISourceProviderSetting sourceProviderSetting;
        ISourceProvider sourceProvider;
 
 
 

        public HL7V2MLLPEditorSendingBehaviour()
        {

        }

        /// <summary>
        /// Exceptions go to Errored and null is returned. Otherwise the source provider from
        /// FunctionAutomaticSend comes back and the function is marked Processing.
        /// </summary>
        public ISourceProvider AutomaticSend(WorkflowInstance workflowInstance)
        {
            try
            {
                ISourceProvider sp = FunctionAutomaticSend(workflowInstance);

                this.Status = FunctionProviderStatuses.Processing;

                // Work on the QueueThreadWorker thread is not recorded in the manager's list for
                // the current message.
                if (Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }

                return sp;
            }
            catch (Exception ex)
            {
                this.Errored(workflowInstance, "Error sending." + ex.Message, ex);
            }

            return null;
        }
 
        /// <summary>
        /// The settings are read before base.FunctionPrepare runs, and FunctionAutomaticSend
        /// dereferences both without a null check.
        /// </summary>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            autoSettings = SystemSettings.Instance.GetAutomaticSendConnectionBySendConnection(Setting);
            sourceProviderSetting = SystemSettings.Instance.GetSourceProviderBySendConnection(Setting);
            base.FunctionPrepare(workflowInstance);
        }



        public Settings.EditorSendingBehaviours.IHL7V2EditorSendingBehaviourSetting Setting { get { return (Settings.EditorSendingBehaviours.IHL7V2EditorSendingBehaviourSetting)this.baseSetting; } }


        protected ISourceProvider FunctionAutomaticSend(WorkflowInstance workflowInstance)
        {
            if (this.sourceProvider == null)
            {
                // Created on first use and reused, so each later call moves on from where the
                // provider stopped.
                this.sourceProvider = FunctionHelpers.GetSourceProviderInstance(sourceProviderSetting, this.Manager, workflowInstance);
            }

            if (this.autoSettings.MoveNext)
            {
                this.sourceProvider.GetNext(workflowInstance);
            }

            // Runs after GetNext, so with both flags set the provider ends on its first record.
            if (this.autoSettings.MoveStatic)
            {
                this.sourceProvider.GetFirst(workflowInstance);
            }

            if (workflowInstance.Message != null)
            {
                // Only settings that also implement IEditorSendingBehaviourSetting can turn this
                // on. Variables are expanded in the message itself, and the data tables it used
                // are moved forward afterwards.
                if (this.Setting is IEditorSendingBehaviourSetting s && s.ProcessVariables)
                {
                    ((FunctionMessage)workflowInstance.Message).ProcessVariables(workflowInstance);
                    workflowInstance.MoveUtilizedDataTablesForward();
                }
            }

            // Nothing is sent without a message, or when the provider has errored or is still
            // pending.
            if (workflowInstance.Message != null && this.sourceProvider.Status != FunctionProviderStatuses.Errored && !this.sourceProvider.Pending)
            {
                FunctionSend(workflowInstance);
            }

            return sourceProvider;
        }
        protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
            // ResponseMessage is checked only after the base send has run.
            base.FunctionSendCore(workflowInstance, traceContext, executionRequest);

            if (workflowInstance.ResponseMessage != null)
            {
                EnvironmentFunctions.Instance.Invoke((Action)(() =>
                {
                    AckMessage ackMessage = GetACKResponseForHL7V2Editor(workflowInstance.ResponseMessage.Text);
                    if (ackMessage != null)
                    {
                        this.Manager.RaiseMessageReceived(ackMessage);
                    }
                }));
            }
        }

        /// <summary>
        /// Returns null for a null response, for one without an MSH segment, or for an
        /// acknowledgement code whose Load setting is off. MSA-1 is compared case-insensitively.
        /// For example, MSA|AR with LoadApplicationReject off logs the reject with the MSH-10
        /// control ID and returns null, so nothing is raised.
        /// </summary>
        private AckMessage GetACKResponseForHL7V2Editor(string responseData)
        {
            if (responseData != null)
            {
                Message message = new Message(responseData, false);
                var MSHsegment = message.GetPart(new PathSplitter(SegmentsEnum.MSH)) as Segment;
                if (MSHsegment != null)
                {
                    string MSHMessageControlID = MSHsegment.GetPartText(new PathSplitter("MSH", 10));
                    string MSAAcknowledgeCode = message.GetPartText(new PathSplitter("MSA", 1));

                    switch (MSAAcknowledgeCode.ToUpper())
                    {
                        case "AA":
                            Log.Instance.Debug("Application Accept for " + MSHMessageControlID);
                            if (Setting.LoadApplicationAccept)
                            {
                                // The AckMessage is built from the parsed message's text, not from
                                // the raw response string.
                                AckMessage ackMessage = new AckMessage(message.Text.ToString(), false);
                                return ackMessage;
                            }
                            break;
                        case "AE":
                            Log.Instance.Debug("Application Error for " + MSHMessageControlID);
                            if (Setting.LoadApplicationError)
                            {
                                AckMessage ackMessage = new AckMessage(message.Text.ToString(), false);
                                return ackMessage;
                            }
                            break;
                        case "AR":
                            Log.Instance.Debug("Application Reject for " + MSHMessageControlID);
                            if (Setting.LoadApplicationReject)
                            {
                                AckMessage ackMessage = new AckMessage(message.Text.ToString(), false);
                                return ackMessage;
                            }
                            break;
                        // Any other code, including an empty one, is handled under the
                        // LoadApplicationError setting.
                        default:
                            Log.Instance.Debug("Cannot understand response from " + MSHMessageControlID);
                            if (Setting.LoadApplicationError)
                            {
                                AckMessage ackMessage = new AckMessage(message.Text.ToString(), false);
                                return ackMessage;
                            }
                            break;
                    }
                }
            }

            return null;


        }
    }
}
