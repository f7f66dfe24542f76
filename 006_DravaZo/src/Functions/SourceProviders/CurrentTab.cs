/*
 * Feeds messages from the application's open document into the workflow, one per call.
 * FunctionPrepare takes the manager's document manager and picks a starting index. FunctionGetNext
 * then walks from that index down toward 0, or up toward the end when ReverseOrder is set, and
 * marks the provider Finished after the last message. currentLocation is the shared cursor, and
 * Int32.MinValue means no position yet. FunctionGetFirst instead caches one message and returns it
 * on every later call.
 */
using System;
using System.Collections.ObjectModel;
using DravaZo.Integrations;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions.SourceProviders
{
    public class CurrentTab : SourceProvider
    {
        /// <summary>
        /// Set by FunctionGetFirst; once set, every later GetFirst returns this same message.
        /// </summary>
        private IMessage staticMessage = null;
        /// <summary>
        /// Int32.MinValue means unset, and the walkers then start at the last index (downward) or
        /// at 0 (upward).
        /// </summary>
        int currentLocation = Int32.MinValue;
        
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            DocumentManager = Manager.DocumentManager;
            currentLocation = GetStartLocation();
        }

        public Settings.SourceProviders.ICurrentTabSourceProviderSetting Setting
        {
            get
            {
                return (Settings.SourceProviders.ICurrentTabSourceProviderSetting)baseSetting;
            }
        }

        /// <summary>
        /// Only a CurrentItem start reads the selected index, and it does so through
        /// EnvironmentFunctions.Invoke. When that index is 0 and the order is not reversed, the
        /// downward walk would send just one message, so the user is asked. Answering Yes returns
        /// Int32.MinValue, which makes the walk start at the last message.
        /// </summary>
        private int GetStartLocation()
        {
            MyMessageBoxResult r = MyMessageBoxResult.None;
            int startIndex = Int32.MinValue;
            if (Setting.StartLocation == Settings.SourceProviders.StartLocation.CurrentItem)
            {
                EnvironmentFunctions.Instance.Invoke(() =>
                {
                    startIndex = DocumentManager.CurrentDocumentIndex;
                    if (startIndex == 0 && !Setting.ReverseOrder && Setting.StartLocation == Settings.SourceProviders.StartLocation.CurrentItem)
                    {
                        r = EnvironmentFunctions.Instance.MessageBoxShow("The currently selected item is the last message.  Auto sending this message isn't going to get you very far.  Would you like to start at the first message instead?", "Should I start at the begining?", MyMessageBoxButton.YesNo, MyMessageBoxImage.Question);
                    }
                });
            }
            if (r == MyMessageBoxResult.Yes)
            {
                startIndex = Int32.MinValue;
            }
            return startIndex;
        }

        public DocumentManager DocumentManager { get; set; }

        /// <summary>
        /// The filtered list is used only when it holds at least one message; a null or empty
        /// filter falls back to the full list.
        /// </summary>
        public ObservableCollection<IDocumentManagerMessage> CurrentMessages
        {
            get
            {
                if (DocumentManager.FilteredMessages != null && DocumentManager.FilteredMessages.Count > 0)
                {
                    return DocumentManager.FilteredMessages;
                }

                return DocumentManager.Messages;
            }
        }

        /// <summary>
        /// Example with 4 messages and no start index: currentLocation becomes 3 and message 3 is
        /// added, then 2, 1 and 0. After 0 the cursor drops to -1, Finished is set and the cursor
        /// resets to Int32.MinValue.
        /// </summary>
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            if (Setting.ReverseOrder)
            {
                FunctionGetPrevious(workflowInstance);
                return;
            }
            if (currentLocation == Int32.MinValue || currentLocation == -1)
            {
                currentLocation = CurrentMessages.Count - 1;
            }
            workflowInstance.AddActivity(new HL7V2MessageType(CurrentMessages[currentLocation].ToString(), MessageTypeOptions), Setting.Id);
            currentLocation--;
            // Also finishes if the list has shrunk to or below the cursor.
            if (CurrentMessages.Count <= currentLocation || currentLocation < 0)
            {
                Finished = true;
                currentLocation = Int32.MinValue;
            }
        }

        /// <summary>
        /// Walks upward from 0 or the start index. With 3 messages it sends 0, 1 and 2, then
        /// finishes when the cursor reaches 3.
        /// </summary>
        protected void FunctionGetPrevious(WorkflowInstance workflowInstance)
        {
            if (currentLocation == Int32.MinValue || currentLocation == -1)
            {
                currentLocation = 0;
            }
            workflowInstance.AddActivity(new HL7V2MessageType(CurrentMessages[currentLocation].ToString(), MessageTypeOptions), Setting.Id);
            currentLocation++;
            if (CurrentMessages.Count <= currentLocation)
            {
                Finished = true;
                currentLocation = Int32.MinValue;
            }
        }

        /// <summary>
        /// The cached message short-circuits everything else, so the cursor is read at most once
        /// for this provider.
        /// </summary>
        protected override void FunctionGetFirst(WorkflowInstance workflowInstance)
        {
            if (staticMessage != null)
            {
                workflowInstance.AddActivity(staticMessage, Setting.Id);
                return;
            }
            if (currentLocation == Int32.MinValue)
            {
                //This is meant to catch user selection
                currentLocation = CurrentMessages.Count - 1;
                
            }
            //currentLocation is lost with multiple threads.  
            //Save the current location one time so it doesn't change for 
            //other threads.

            staticMessage = FunctionHelpers.GetFunctionMessageDeterminedFromText(CurrentMessages[currentLocation].ToString(), MessageTypeOptions);

            workflowInstance.AddActivity(staticMessage, Setting.Id);
        }

        public IMessageTypeOptions MessageTypeOptions { get; set; }
    }
}
