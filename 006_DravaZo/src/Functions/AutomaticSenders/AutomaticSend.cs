using DravaZo.Functions.Settings;
using DravaZo.Functions.SourceProviders;

namespace DravaZo.Functions.AutomaticSenders
{
    /// <summary>
    /// The automatic sending behaviour of the editor: moves a source provider on as its <see cref="IAutomaticSendSetting"/>
    /// says - to the next message, or back to the same message to resend it - and starts again at the first message
    /// after the last when it loops.
    /// </summary>
    public class AutomaticSend : FunctionProvider
    {
        public IAutomaticSendSetting Setting
        {
            get { return (IAutomaticSendSetting)baseSetting; }
        }

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
        }

        /// <summary>
        /// Puts the source provider's next (or same) message on the workflow instance.
        /// Returns true when a message is ready to send.
        /// </summary>
        public bool MoveSource(ISourceProvider sourceProvider, WorkflowInstance workflowInstance)
        {
            if (sourceProvider.Finished)
            {
                if (!Setting.InfinateLoop)
                {
                    return false;
                }
                sourceProvider.Finished = false;
            }

            if (Setting.MoveNext)
            {
                sourceProvider.GetNext(workflowInstance);
            }

            if (Setting.MoveStatic)
            {
                sourceProvider.GetFirst(workflowInstance);
            }

            return workflowInstance.Message != null && sourceProvider.Status != FunctionProviderStatuses.Errored && !sourceProvider.Pending;
        }
    }
}
