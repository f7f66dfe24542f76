/*
 * Reads messages from files in a directory, one message per call. FunctionPrepare snapshots the
 * matching top-level files into Files. Unless EndAfterProcessing is set, it also starts a
 * FileSystemWatcher that updates that list as files are created or deleted. FunctionGetNext loads
 * the first queued file into a DocumentManager, hands out its message at currentLocation, and
 * discards the document once the cursor reaches its message count. Pending and Finished tell the
 * caller whether to wait or stop. Files is shared between the watcher callbacks and GetNext, which
 * touch it under filesLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DravaZo.Functions.Settings;
using DravaZo.MessageLog;

namespace DravaZo.Functions.SourceProviders
{
    public class DirectoryScan : SourceProvider
    {
        /// <summary>
        /// Index into the loaded document's messages; reset to 0 whenever a document is discarded
        /// or GetFirst starts over.
        /// </summary>
        int currentLocation = 0;
        FileSystemWatcher watcher = new FileSystemWatcher();
        readonly object filesLock = new object();

        public Settings.SourceProviders.IDirectoryScanSourceProviderSetting Setting
        {
            get
            {
                return (Settings.SourceProviders.IDirectoryScanSourceProviderSetting)baseSetting;
            }
        }

        /// <summary>
        /// Global variable placeholders in the path and filter are replaced before listing, and the
        /// queue is rebuilt from scratch.
        /// </summary>
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            currentLocation = 0;
            Files = new List<FileInfo>();
            var directory = new DirectoryInfo(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryPath));
            FileInfo[] fileInfoArray = directory.GetFiles(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryFilter), SearchOption.TopDirectoryOnly);
            foreach (FileInfo fileInfo in fileInfoArray)
            {
                Files.Add(fileInfo);
            }
            if (!Setting.EndAfterProcessing)
            {
                Watch();
            }
        }

        /// <summary>
        /// Detaches and disposes the watcher, then disposes any document still loaded.
        /// </summary>
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            watcher.Created -= OnCreated;
            watcher.Deleted -= OnDeleted;
            watcher.Dispose();
            watcher = null;
            if (DocumentManager != null)
            {
                DocumentManager.Dispose();
                DocumentManager = null;
            }

        }

        public List<FileInfo> Files { get; set; }

        void Watch()
        {
            watcher.Path = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryPath);
            // Only Created and Deleted are subscribed below, so renamed or changed files are not
            // queued.
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            watcher.Filter = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryFilter);
            watcher.Created += OnCreated;
            watcher.Deleted += OnDeleted;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on a watcher thread; the lock keeps this add from racing with GetNext removing the
        /// head of the list.
        /// </summary>
        void OnCreated(object source, FileSystemEventArgs e)
        {
            lock (filesLock)
            {
                Files.Add(new FileInfo(e.FullPath));
            }

        }

        void OnDeleted(object source, FileSystemEventArgs e)
        {
            lock (filesLock)
            {
                Files.Remove(new FileInfo(e.FullPath));
            }
        }

        public DocumentManager DocumentManager { get; set; }

        /// <summary>
        /// Example: with Files = [a.txt] holding two messages, the first call loads a.txt and adds
        /// message 0. Once currentLocation is at or past 2, the document is disposed. If the queue
        /// is then empty and EndAfterProcessing is set, Finished is set.
        /// </summary>
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            // Cleared first and set again only on paths that produce no message.
            Pending = false;
            if (DocumentManager == null)
            {
                lock (filesLock)
                {
                    if (Files.Count > 0)
                    {
                        // A file that disappeared before being read is dropped, and the call
                        // returns without a message.
                        if (!File.Exists(Files[0].FullName))
                        {
                            Files.RemoveAt(0);
                            Pending = true;
                            return;
                        }

                        DocumentManager = new DocumentManager();
                        DocumentManager.MessageType = Setting.MessageType;
                        DocumentManager.AutomaticValidation = false;
                        DocumentManager.Load(Files[0].FullName, false);
                        Files.RemoveAt(0);
                    }
                    else
                    {
                        // With no files left, EndAfterProcessing stops the provider; otherwise it
                        // waits for the watcher to queue more.
                        if (Setting.EndAfterProcessing)
                        {
                            Finished = true;
                            Pending = true;
                        }
                        else
                        {
                            Pending = true;
                        }

                        return;
                    }
                }
            }
            
            if (DocumentManager.Messages.Count > currentLocation)
            {
                workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(DocumentManager.Messages[currentLocation].ToString(), Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);
            }
            // A document with no messages reaches this branch in the same call that loaded it and
            // is discarded without adding anything.
            if (DocumentManager.Messages.Count <= currentLocation)
            {
                currentLocation = 0;
                if (Files.Count == 0 && Setting.EndAfterProcessing)
                {
                    Finished = true;
                }
                DocumentManager.Dispose();
                DocumentManager = null;
            }
        }

        /// <summary>
        /// Goes through the public GetNext so errors are reported and the provider is registered
        /// the same way as for a normal fetch.
        /// </summary>
        protected override void FunctionGetFirst(WorkflowInstance workflowInstance)
        {            
            currentLocation = 0;
            GetNext(workflowInstance);            
        }

        /// <summary>
        /// After every function has succeeded for the current message, that message is deleted from
        /// the loaded document.
        /// </summary>
        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            base.FunctionAllFunctionsSucceded(workflowInstance);
            try
            {
                if (DocumentManager != null)
                {
                    DocumentManager.Delete(DocumentManager.Messages[currentLocation]);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        protected override void FunctionRollBack(WorkflowInstance workflowInstance)
        {
            base.FunctionRollBack(workflowInstance);
        }

    }
}
