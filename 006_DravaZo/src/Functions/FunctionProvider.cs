using System;
using DravaZo.Functions.Settings;
using DravaZo.MessageLog;
using DravaZo.Execution;
using System.Runtime.ExceptionServices;

namespace DravaZo.Functions
{
    /// <summary>
    /// Serves as the base class for Function Provider classes. This class needs further
    /// inheritance to make it functional (e.g. <see cref="SenderProvider"/> which in turn 
    /// allows its children to be functional.
    /// </summary>
    public abstract class FunctionProvider : IFunctionProvider
    {
        #region Public Properties
        /// <summary>
        /// Holds the provider's current <see cref="FunctionProviderStatuses"/>.
        /// </summary>
        public FunctionProviderStatuses Status { get; set; }

        /// <summary>
        /// The error message generated upon failure of one or more functions considered inheritated classes.
        /// This property will be an empty string if no error was experienced during processing.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Allows access to the overall <see cref="ISendReceiveManager"/> under which this provider
        /// has been instantiated.
        /// </summary>
        public ISendReceiveManager Manager { get; set; }
        #endregion

        /// <summary>
        /// Initializes the provider with the Constructed status.
        /// </summary>
        public FunctionProvider()
        {
            Status = FunctionProviderStatuses.Constructed;
        }

        #region Protected Members
        /// <summary>
        /// Represents the base function that provider classes can inherit from to 
        /// carry out their operational tasks.
        /// 
        /// Typically the function used by a provider instance will allow its
        /// Workflow processing to stop if it does not succeed or continue as
        /// planned.
        /// </summary>
        protected abstract void FunctionPrepare(WorkflowInstance workflowInstance);

        /// <summary>
        /// Represents the calling of a provider instances inherited
        /// function in the event of all preceeding functions 
        /// having succeeded within the bounds of the specified workflow
        /// process execution. 
        /// 
        /// This method typically wraps the execution of the <see cref="FunctionAllFunctionsSucceded"/> 
        /// to carry out one or more directed actions.
        /// </summary>
        /// <param name="workflowInstance"></param>
        public void AllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            try
            {
                Status = FunctionProviderStatuses.Finalizing;
                FunctionAllFunctionsSucceded(workflowInstance);
            }
            catch (Exception ex)
            {
                this.Errored(workflowInstance, "Error finalizing. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Occurs after <see cref="AllFunctionsSucceded(WorkflowInstance)"/> during the
        /// behind-the-scenes finalization of the provider's task(s) (if all succeeded 
        /// appropriately). This virtual method can be overridden to allow for fine-tuning
        /// during this stage.
        /// </summary>
        /// <param name="workflowInstance"></param>
        protected virtual void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
        }

        /// <summary>
        /// The same as the Rollback call, except with an availability for the pertinent 
        /// WorkflowInstance to be processed as part of the rollback.
        /// </summary>
        /// <param name="workflowInstance"></param>
        public void RollBack(WorkflowInstance workflowInstance)
        {
            try
            {
                Status = FunctionProviderStatuses.RollingBack;
                FunctionRollBack(workflowInstance);
            }
            catch (Exception ex)
            {
                this.Errored(workflowInstance, "Error finalizing. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Represents a behind-the-scenes failure to the provider's regular tasks(s) execution,
        /// therein carrying out rollback via a virtual method. In some cases this method
        /// could involve file recoveries, SETID resets, etc.
        /// </summary>
        protected virtual void FunctionRollBack(WorkflowInstance workflowInstance)
        {
        }
        #endregion


        #region IFunctionProvider Members
        /// <summary>
        /// Can be used by the parent <see cref="FunctionHost"/> in its instantiation of multiple
        /// provider classes to explicitly cancle all functiona execution on all providers within
        /// the parent function host instance.
        /// </summary>
        public void Cancel()
        {
            try
            {
                this.FunctionCanceled();
                Status = FunctionProviderStatuses.Canceled;
            }
            catch (Exception ex)
            {
                this.Errored("Error canceling." + ex.Message, ex);
            }
        }

        /// <summary>
        /// Can be used by the parent <see cref="FunctionHost"/> in its instantiation of multiple
        /// provider classes to call the virtual Closed method to finalize usage.
        /// </summary>
        public void Close()
        {
            try
            {
                FunctionClosed();
                Status = FunctionProviderStatuses.Closed;
            }
            catch (Exception ex)
            {
                this.Errored("Error closing." + ex.Message, ex);
            }
        }
        #endregion

        #region Cancelation, Finalization and Closure related methods
        /// <summary>
        /// Gives provider's the ability to do some error handling when they are cancelled.
        /// </summary>
        /// <remarks>
        /// Useful to override this if it is being used in a service that needs to carry said 
        /// error handling to service sustainability.
        /// </remarks>
        protected virtual void FunctionCanceled()
        {
        }

        /// <summary>
        /// Gives provider's the ability to do some error handling when they are closed.
        /// </summary>
        /// <remarks>
        /// Useful to override this if it is being used in a service that needs to carry said 
        /// error handling to service sustainability.
        /// </remarks>
        protected virtual void FunctionClosed()
        {
        }
        #endregion

        #region Logging and Internal Error Handling

        #region Errored Method
        /// <summary>
        /// This method is used to set the status of the function provider to errored, as well as the error message.
        /// It is expected that the calling object will then break execution.
        /// 
        /// Also, if possible, any Log files will be affected
        /// </summary>
        /// <param name="message"></param>
        /// <param name="workflowInstance">
        /// The current workflow instance that is being processed.
        /// </param>
        protected void Errored(WorkflowInstance workflowInstance, string message)
        {
            Errored(workflowInstance, message, null);
        }
        /// <summary>
        /// This method is used to set the status of the function provider to errored, as well as the error message.
        /// It is expected that the calling object will then break execution.
        /// 
        /// Also, if possible, any Log files will be affected
        /// </summary>
        /// <param name="message"></param>
        protected void Errored(string message)
        {
            Errored(null, message, null);
        }

        /// <summary>
        /// This method is used to set the status of the function provider to errored, as well as the error message.
        /// It is expected that the calling object will then break execution.
        /// 
        /// Also, if possible, any Log files will be affected
        /// </summary>
        /// <param name="workflowInstance">
        /// The current workflow instance that is being processed.
        /// </param>
        protected void Errored(WorkflowInstance workflowInstance, Exception ex)
        {
            Errored(workflowInstance, ex.Message, ex);
        }

        /// <summary>
        /// This method is used to set the status of the function provider to errored, as well as the error message.
        /// It is expected that the calling object will then break execution.
        /// 
        /// Also, if possible, any Log files will be affected
        /// </summary>
        /// <param name="message"></param>
        protected void Errored(string message, Exception ex)
        {
            Errored(null, message, ex);
        }

        /// <summary>
        /// This method is used to set the status of the function provider to errored, as well as the error message.
        /// It is expected that the calling object will then break execution.
        /// 
        /// Also, if possible, any Log files will be affected
        /// </summary>
        /// <param name="message"></param>
        /// <param name="workflowInstance">
        /// The current workflow instance that is being processed.
        /// </param>
        protected void Errored(WorkflowInstance workflowInstance, string message, Exception ex)
        {
            if (Manager is SendReceiveManager sendReceiveManager && sendReceiveManager.IsSimulationOnlyTrace)
            {
                if (ex is WorkflowTracePolicyException || ex is OperationCanceledException)
                    ExceptionDispatchInfo.Capture(ex).Throw();

                ErrorMessage = message ?? ex?.Message ?? string.Empty;
                Status = FunctionProviderStatuses.Errored;
                workflowInstance?.Errored(ErrorMessage);
                Manager.Errored(this, this.baseSetting);
                return;
            }

            bool ReceiverRequest = workflowInstance != null && workflowInstance.IsOnActivityQueue && workflowInstance.ResponseMessage != null;

            if (!ReceiverRequest)
            {
                Manager.Errored(this, this.baseSetting);
            }

            if (workflowInstance != null)
            {
                Guid tempID = this.baseSetting.Id;
                if (this.baseSetting is TransformerSetting || this.baseSetting is FilterSetting)
                {
                    tempID = workflowInstance.CurrentActivityInstance.Id;
                }
                MessageLogger.Instance.AddMessage(new MessageEvent(message, workflowInstance, tempID,
                        LogItemStatus.Errored, LogItemDataType.Error));
                workflowInstance.Errored(string.IsNullOrEmpty(message) ? ex?.Message : message);

            }
            if (ex == null)
            {
                //Log the error with the inherited classes name and the setting name
                Log.Instance.Error(baseSetting.Name + ": " + message);
                if(ReceiverRequest == false)
                {
                    ErrorMessage = message;
                }
            }
            else
            {
                //Log the error with the message and the inherited classes name and the setting name
                if (message == null)
                {
                    Log.Instance.Error(ex, baseSetting.Name + ": ");
                    if (ReceiverRequest == false)
                    {
                        ErrorMessage = ex.Message;
                    }
                }
                else
                {
                    Log.Instance.Error(ex, baseSetting.Name + ": " + message);
                    if (ReceiverRequest == false)
                    {
                        ErrorMessage = message;
                    }
                }
            }
            if (ReceiverRequest == false)
            {
                Status = FunctionProviderStatuses.Errored;
            }

        }
        #endregion

        #endregion

        /// <summary>
        /// The original setting that the provider was set-up with
        /// </summary>
        protected ISetting baseSetting;
        #region IFunctionProvider Members

        /// <summary>
        /// This sets the setting in the function provider, it is expected that the implemented function provider of the object
        /// will check the passed in setting, and create a specific setting instance and will then pass into the abstract method
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="manager"></param>
        public void Prepare(ISetting setting, ISendReceiveManager manager, WorkflowInstance workflowInstance)
        {

            try
            {
                this.baseSetting = setting;
                this.Manager = manager;

                FunctionPrepare(workflowInstance);
                this.Status = FunctionProviderStatuses.Ready;
            }
            catch (Exception ex)
            {
                if (manager is SendReceiveManager sendReceiveManager && sendReceiveManager.IsSimulationOnlyTrace)
                    throw;

                if (setting is SenderSetting)
                {
                    Errored(workflowInstance, "Error preparing to start Workflow:\r\n\r\n" + ex.Message, ex);
                }
                else
                {
                    Errored("Error preparing to start Workflow:\r\n\r\n" + ex.Message, ex);
                }
            }
        }
        #endregion
    }
}
