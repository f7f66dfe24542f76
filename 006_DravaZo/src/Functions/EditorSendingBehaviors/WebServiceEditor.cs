/*
 * Sends the editor's message to a web service, either once or while stepping through records from
 * a source provider. FunctionPrepare looks up the automatic-send and source-provider settings tied
 * to this send connection, and FunctionAutomaticSend uses them to position a lazily created
 * provider and then send. After the inherited SendAndReturnResponse call, any response is wrapped
 * as an acknowledgement and raised through the manager when LoadResult is on. AutomaticSend
 * follows the same wrapper pattern as EditorSendingBehaviour.AutomaticSend, because this class
 * derives from WebServiceSender instead.
 */
using System;
using System.Threading;
using DravaZo.MessageLog;
using DravaZo.Functions.Settings;
using DravaZo.Functions; using DravaZo.Functions.Senders;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


using DravaZo.Functions.Settings.Senders;
using DravaZo.Functions.Settings.EditorSendingBehaviours;
using DravaZo.Functions.SourceProviders;
using DravaZo.Execution;

namespace DravaZo.Functions.EditorSendingBehaviors
{
    public class WebServiceEditor : WebServiceSender, EditorSendingBehaviours.IEditorSendingBehaviour
    {
        
        IAutomaticSendSetting autoSettings;
        ISourceProviderSetting sourceProviderSetting;
        ISourceProvider sourceProvider;
    
        public WebServiceEditor()
        {

        }
 
        /// <summary>
        /// On any exception the error is passed to Errored and null is returned. Status is set to
        /// Processing only after FunctionAutomaticSend completes.
        /// </summary>
        public ISourceProvider AutomaticSend(WorkflowInstance workflowInstance)
        {
            try
            {
                ISourceProvider sp = FunctionAutomaticSend(workflowInstance);

                this.Status = FunctionProviderStatuses.Processing;

                // Work on the thread named QueueThreadWorker is not added to the manager's
                // processed list for the current message.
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
        /// Must run before FunctionAutomaticSend, which reads both fields without a null check.
        /// </summary>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            autoSettings = SystemSettings.Instance.GetAutomaticSendConnectionBySendConnection(Setting);
            sourceProviderSetting = SystemSettings.Instance.GetSourceProviderBySendConnection(Setting);
        }



        public Settings.Senders.IWebServiceEditorSetting Setting { get { return (Settings.Senders.IWebServiceEditorSetting)this.baseSetting; } }
        protected ISourceProvider FunctionAutomaticSend(WorkflowInstance workflowInstance)
        {
            // The provider is created once and kept, so later calls continue from its current
            // position.
            if (this.sourceProvider == null)
            {
                this.sourceProvider = FunctionHelpers.GetSourceProviderInstance(sourceProviderSetting, this.Manager, workflowInstance);
            }

            if (this.autoSettings.MoveNext)
            {
                this.sourceProvider.GetNext(workflowInstance);
            }

            // If both flags are set, GetNext runs and then GetFirst, which leaves the provider on
            // its first record.
            if (this.autoSettings.MoveStatic)
            {
                this.sourceProvider.GetFirst(workflowInstance);
            }

            // Sending is skipped when there is no message, when the provider has errored or when
            // it is still pending. The provider is returned either way, so the caller can check
            // its state.
            if (workflowInstance.Message != null && this.sourceProvider.Status != FunctionProviderStatuses.Errored && !this.sourceProvider.Pending)
            {
                FunctionSend(workflowInstance);
            }

            return sourceProvider;
        }
        protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
            base.SendAndReturnResponse(workflowInstance);

            if (workflowInstance.ResponseMessage != null)
            {
                // The response text is read inside the delegate, at the time the environment
                // invokes it.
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

        private AckMessage GetACKResponseForHL7V2Editor(string responseData)
        {
            if (responseData != null && Setting.LoadResult)
            {
                AckMessage ackMessage = new AckMessage(responseData, false);
                return ackMessage;
            }

            return null;
        }
    }
}
