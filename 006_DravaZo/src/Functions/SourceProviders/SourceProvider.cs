/*
 * Base for message sources. GetNext and GetFirst wrap the subclass hooks and turn any exception
 * into an Errored report with a prefix. Unless running on the thread named QueueThreadWorker, they
 * also register the provider in the manager's list of functions processed for the current message.
 * Subclasses set Finished when no messages remain and Pending when a call produced none.
 */
using System;
using System.Transactions;
using System.Threading;
using DravaZo.MessageLog;

namespace DravaZo.Functions.SourceProviders
{
    public abstract class SourceProvider : FunctionProvider, ISourceProvider
    {
        protected abstract void FunctionGetNext(WorkflowInstance workflowInstance);

        protected abstract void FunctionGetFirst(WorkflowInstance workflowInstance);

        public bool Finished { get; set; }

        public bool Pending { get; set; }
     
        public void GetNext(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionGetNext(workflowInstance);
                // Only GetNext sets the status to Processing; GetFirst leaves it unchanged.
                Status = FunctionProviderStatuses.Processing;
                if (Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception exception)
            {
                Errored(workflowInstance, "Error getting next." + exception.Message, exception);
            }
        }

        public void GetFirst(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionGetFirst(workflowInstance);
                if (Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }
            }
            catch (Exception exception)
            {
                Errored(workflowInstance, "Error getting first.", exception);
            }
        }
    }
}
