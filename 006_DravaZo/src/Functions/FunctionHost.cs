using DravaZo.Functions.Settings;
using System;
using System.Collections.Generic;
using DravaZo.MessageLog;

namespace DravaZo.Functions
{
    /// <summary>
    /// Host that will hold and contruct functions, by stepping through steps in an Activity
    /// </summary>
    public class FunctionHost : IFunctionHost, IDisposable
    {
        #region Constructors
        /// <summary>
        /// Call the constructor to intialize the function provider host
        /// </summary>
        public FunctionHost()
        {
            DictionaryOfFunctions = new Dictionary<Guid, IFunctionProvider>();
            DictionaryOfSettings = new Dictionary<Guid, ISetting>();
            FunctionsProcessedForCurrentMessage = new List<IFunctionProvider>();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// This List is used to keep a list of all the Objects that have been successfully processed for this current message.
        /// If the function should fail midway through the processing of a message, this list will be used to to tell each 
        /// provider to roll back
        /// </summary>
        public List<IFunctionProvider> FunctionsProcessedForCurrentMessage
        {
            get; protected set;
        }

        /// <summary>
        /// This dictionary matches the GUID of the given setting with the specific registered Object
        /// </summary>
        public Dictionary<Guid, IFunctionProvider> DictionaryOfFunctions
        {
            get; private set;
        }

        /// <summary>
        /// This dictionary matches the GUID of the given Registered functions, with the setting
        /// </summary>
        public Dictionary<Guid, ISetting> DictionaryOfSettings
        {
            get; private set;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// This method will set the Errored flag of then Function Host and close off the host.
        /// </summary>
        /// <param name="erroredFunction"></param>
        /// <param name="erroredFunctionSetting"></param>
        public void Errored(IFunctionProvider erroredFunction, ISetting erroredFunctionSetting)
        {
            hasErrored = true;
            ErroredFunction = erroredFunction;
            ErroredFunctionSetting = erroredFunctionSetting;
        }

        /// <summary>
        /// This method is called when the workflow has started - so that any final errors, like rejecting the request or response messages
        /// are logged in the workflow, rather than as a general error.
        /// </summary>
        public virtual void WorkflowStarted()
        {
            hasWorkflowStarted = true;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// A boolean parameter to indicate whether this host has errored
        /// </summary>
        public bool hasErrored
        {
            get; private set;
        }

        /// <summary>
        /// A boolean parameter to indicate whether the workflow of this host has started
        /// </summary>
        public bool hasWorkflowStarted
        {
            get; private set;
        }

        /// <summary>
        /// If this host has errored, then set this to the errored function
        /// </summary>
        public IFunctionProvider ErroredFunction
        {
            get; private set;
        }

        /// <summary>
        /// If this host has errored, then set this to the Setting that gave the function
        /// </summary>
        public ISetting ErroredFunctionSetting
        {
            get; private set;
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // Call Close on all the function provides before clearing
            ClearDictionaries();
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Clears the dictianonaries
        /// </summary>
        protected void ClearDictionaries()
        {
            hasWorkflowStarted = false;
            hasErrored = false;
            ErroredFunction = null;
            ErroredFunctionSetting = null;

            foreach (KeyValuePair<Guid, IFunctionProvider> fpKeyValue in DictionaryOfFunctions)
            {
                fpKeyValue.Value.Close();
            }

            DictionaryOfFunctions = new Dictionary<Guid, IFunctionProvider>();
            DictionaryOfSettings = new Dictionary<Guid, ISetting>();
        }
        #endregion
    }
}
