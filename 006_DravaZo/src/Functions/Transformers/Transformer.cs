/*
 * Base for transformers. Transform runs the subclass's FunctionTransform and returns true on
 * success, or false after reporting the failure through Errored. On success it sets the status to
 * Processing. Unless running on the QueueThreadWorker thread, it also records itself in the
 * manager's list of functions processed for the current message.
 */
using System;
using System.Threading;

namespace DravaZo.Functions.Transformers
{
    public abstract class Transformer : FunctionProvider, ITransformer
    {

        public Settings.ITransformerSetting Setting
        {
            get
            {
                return (Settings.ITransformerSetting)baseSetting;
            }
        }

        public bool Transform(WorkflowInstance workflowInstance)
        {
            try
            {
                FunctionTransform(workflowInstance);
                Status = FunctionProviderStatuses.Processing;

                if (Thread.CurrentThread.Name != "QueueThreadWorker")
                {
                    Manager.FunctionsProcessedForCurrentMessage.Add(this);
                }

                return true;
            }
            catch (Exception exception)
            {
                string transformerPosition = "";
                // For the Default transformer, the error text names the failing action and its
                // 1-based position.
                if (this is Default)
                {
                    transformerPosition = "(" + ((Default)this).GetTransformerThatErrored() + ")";
                }
                Errored(workflowInstance, "Transformer Error " + transformerPosition + ":  " + exception.Message, exception);
                return false;
            }
           
        }

        protected abstract void FunctionTransform(WorkflowInstance workflowInstance);
    }
}
