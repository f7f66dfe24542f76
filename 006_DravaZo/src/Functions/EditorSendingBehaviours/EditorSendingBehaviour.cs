/*
 * Gives editor send behaviours a common error and bookkeeping wrapper. AutomaticSend and Send call
 * the subclass's FunctionAutomaticSend or FunctionSend and mark the function Processing on
 * success. They record it with the manager unless running on the QueueThreadWorker thread, and
 * route any exception to Errored.
 */
using DravaZo.Functions.Senders;
using System;

using System.Threading;
using DravaZo.MessageLog;
using DravaZo.Functions.Settings;

using DravaZo.Functions;

using DravaZo.Functions.Settings.EditorSendingBehaviours;
using DravaZo.Functions.SourceProviders;

namespace DravaZo.Functions.EditorSendingBehaviours
{
    public abstract class EditorSendingBehaviour : FunctionProvider, IEditorSendingBehaviour
    {
        protected abstract void FunctionSend(WorkflowInstance workflowInstance);
        protected abstract ISourceProvider FunctionAutomaticSend(WorkflowInstance workflowInstance);

        /// <summary>
        /// Returns the subclass's source provider, or null after an exception has been reported
        /// through Errored.
        /// </summary>
        public ISourceProvider AutomaticSend(WorkflowInstance workflowInstance)
        {
            try
            {
                ISourceProvider sp = FunctionAutomaticSend(workflowInstance);

                this.Status = FunctionProviderStatuses.Processing;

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
        /// Status is set only after FunctionSend returns, so when a send throws, status handling is
        /// left to Errored.
        /// </summary>
        public void Send(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionSend(workflowInstance);

                this.Status = FunctionProviderStatuses.Processing;

                if (Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception ex)
            {
                this.Errored(workflowInstance, "Error sending." + ex.Message, ex);
            }
        }
    }
}
