/*
 * Turns files in a watched directory into workflow messages, one document at a time.
 * FunctionPrepare snapshots the matching files into the shared Files queue and, unless the run
 * ends after processing, starts a FileSystemWatcher whose Created events append to the same queue
 * under a lock. Each FunctionGetNext call either opens the head file through a DocumentManager and
 * yields its next document to MessageReceived, or, once the documents run out, deletes or moves
 * the file and clears the manager so the following call takes the next file.
 * FunctionAllFunctionsSucceded and FunctionRollBack act on the file that is currently open, the
 * latter applying the configured error action.
 */
using DravaZo.Execution;
using DravaZo.Functions.Settings;
using DravaZo.MessageLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DravaZo.Functions.Receivers
{
    /// <summary>
    /// At most one file is open at a time: DocumentManager and messageEnumerator are set together
    /// when a file is opened and cleared together, and a non-null DocumentManager is what tells
    /// FunctionGetNext to keep reading instead of taking a new file.
    /// </summary>
    public class DirectoryScan : Receiver
    {
        /// <summary>
        /// Created by the field initializer but configured and enabled only in Watch;
        /// FunctionClosed disposes it and sets it to null.
        /// </summary>
        FileSystemWatcher watcher = new FileSystemWatcher();
        public Settings.Receivers.IDirectoryScanReceiverSetting Setting { get { return (Settings.Receivers.IDirectoryScanReceiverSetting)baseSetting; } }
        /// <summary>
        /// Resolved from Setting.DirectoryToMoveIntoOnError when a file is opened and again for
        /// each message, so the setting can use variables set for that message; FunctionRollBack
        /// moves errored files here.
        /// </summary>
        private string directoryToMoveIntoOnError;
        private string currentFileName = "";
        /// <summary>
        /// Name and move target used when a file is completed; FunctionAllFunctionsSucceded
        /// refreshes both after a successful run.
        /// </summary>
        private string fileName;
        private string destinationDirectory;
        private IEnumerator<IDocumentManagerMessage> messageEnumerator;
        /// <summary>
        /// Time after which an idle FunctionGetNext rescans the directory; it starts one minute
        /// after construction and is pushed one minute ahead after each rescan or watcher restart.
        /// </summary>
        DateTime nextCheckForMoreFilesNotPickedUpByWatcher = DateTime.Now.AddMinutes(1);
        private bool orderByName;

        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {

            // Any DirectoryScannerOrder other than "name" in any casing, including null, sorts
            // files by creation time instead.
            orderByName = SharedSettings.DirectoryScannerOrder?.Equals("name", StringComparison.OrdinalIgnoreCase) ?? false;
            // The queue must exist before the initial scan fills it and before the watcher can
            // raise Created events.
            Files = [];
            AddCurrentFilesToList();
            if (!Setting.EndAfterProcessing)
            {
                // With EndAfterProcessing the queue holds only the initial snapshot, so no watcher
                // is started and the run finishes once the queue is drained.
                Watch();
            }
        }

        /// <summary>
        /// Appends every top-level file matching the filter, with global variable placeholders in
        /// path and filter replaced; entries already queued are added again, and FunctionGetNext
        /// drops any whose file no longer exists.
        /// </summary>
        private void AddCurrentFilesToList()
        {
            // Locked because OnCreated can append to the same list from a watcher thread.
            lock (Files)
            {
                IOrderedEnumerable<FileInfo> fileInfos;
                // Sorting applies only within this batch; files appended later by the watcher go
                // to the end whatever their name or date.
                if (orderByName)
                {
                    fileInfos = new DirectoryInfo(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryPath)).GetFiles(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryFilter), SearchOption.TopDirectoryOnly).OrderBy(f => f.Name);
                }
                else
                {
                    fileInfos = new DirectoryInfo(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryPath)).GetFiles(GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryFilter), SearchOption.TopDirectoryOnly).OrderBy(f => f.CreationTime);
                }
                foreach (FileInfo fileInfo in fileInfos)
                {
                    Files.Add(fileInfo);
                }
            }
        }

        /// <summary>
        /// Probes availability by opening the file for exclusive read-write access; any
        /// IOException, which includes a missing file, counts as locked.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }
            finally
            {
                // The probe handle is released at once so it does not block the later read by
                // DocumentManager.
                stream?.Close();
            }

            //file is not locked
            return false;
        }

        /// <summary>
        /// Unsubscribes the watcher handlers before disposing it and releases any open document, so
        /// no Created event reaches a closed receiver.
        /// </summary>
        protected override void FunctionClosed()
        {
            base.FunctionClosed();
            if (watcher != null)
            {
                watcher.Created -= OnCreated;
                watcher.Error -= Watcher_Error;
                watcher.EnableRaisingEvents = false;
                watcher.Dispose();
                watcher = null;
            }

            if (DocumentManager != null)
            {
                DocumentManager.Dispose();
                DocumentManager = null;
            }
            if (messageEnumerator != null)
            {
                messageEnumerator.Dispose();
                messageEnumerator = null;
            }
        }

        public List<FileInfo> Files { get; set; }

        /// <summary>
        /// Watches the same resolved path and filter as the initial scan; only Created is handled,
        /// so renamed or overwritten files are not queued by the watcher.
        /// </summary>
        private void Watch()
        {
            watcher.Path = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryPath);
            watcher.NotifyFilter = NotifyFilters.LastAccess | NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.DirectoryName;
            watcher.Filter = GlobalVariables.GlobalVariables.Instance.ReplaceVariablePlaceHoldersWithGlobalVaraibleValues(Setting.DirectoryFilter);
            watcher.Created += OnCreated;
            watcher.Error += Watcher_Error;

            // Begin watching.
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Turns off event raising rather than stopping the receiver; FunctionGetNext turns it back
        /// on and rescans once the queue is empty, which picks up files created while the watcher
        /// was off.
        /// </summary>
        private void Watcher_Error(object sender, ErrorEventArgs e)
        {
            var ex = e.GetException();
            Log.Instance.Warn($"The File Watcher errored due to '{ex.Message}'. The watcher will be halted for a little bit, but will resume after the current messages are processed.", ex.Message);
            watcher.EnableRaisingEvents = false;
        }

        /// <summary>
        /// The entry is appended as soon as the file appears, possibly while it is still being
        /// written; WaitForFileToCopy accounts for that when the file is opened.
        /// </summary>
        private void OnCreated(object source, FileSystemEventArgs e)
        {
            lock (Files)
            {
                Files.Add(new FileInfo(e.FullPath));
            }
        }
        public override event MessageReceivedEventHandler MessageReceived;

        public DocumentManager DocumentManager { get; set; }
        /// <summary>
        /// Each call does one step: opens the head file and yields its first document, yields the
        /// next document, or completes the current file. Pending is cleared first and set again on
        /// paths that produce no message.
        /// </summary>
        protected override void FunctionGetNext(WorkflowInstance workflowInstance)
        {
            Pending = false;
            if (DocumentManager == null)
            {
                // The count is read without the lock; only the read and removals of Files[0] below
                // are locked.
                if (Files.Count > 0)
                {
                    FileInfo fileInfo;
                    lock (Files)
                    {
                        fileInfo = Files[0];
                    }
                    if (fileInfo == null)
                    {
                        Pending = true;
                        return;
                    }
                    else
                    {
                        // An entry whose file is gone, for example one queued twice by a rescan
                        // and already moved or deleted, is dropped and the call returns without a
                        // message.
                        if (!File.Exists(fileInfo.FullName))
                        {
                            lock (Files)
                            {
                                Files.RemoveAt(0);
                            }
                            Pending = true;
                            return;
                        }
                        else
                        {
                            currentFileName = fileInfo.Name;
                            fileName = fileInfo.Name;
                            destinationDirectory = workflowInstance.ProcessVariables(Setting.DirectoryToMoveInto);
                            // Resolved here before DirectoryScannerFileName is set for this file,
                            // and resolved again for each message below.
                            directoryToMoveIntoOnError = workflowInstance.ProcessVariables(Setting.DirectoryToMoveIntoOnError);
                            // Must run while the file is still Files[0], because WaitForFileToCopy
                            // reads the head of the queue; the entry is removed only after the
                            // reader is set up.
                            WaitForFileToCopy();
                            DocumentManager = new DocumentManager();
                            DocumentManager.MessageType = Setting.MessageType;
                            DocumentManager.MessageTypeOptions = Setting.MessageTypeOptions;
                            DocumentManager.AutomaticValidation = false;
                            DocumentManager.LineSeperator = Setting.LineSeperator;
                            // Documents are read lazily through the enumerator, one per call;
                            // there is no return on this path, so the first document is yielded in
                            // this same call.
                            var messageEnumerable = DocumentManager.YieldDocuments(fileInfo.FullName);
                            messageEnumerator = messageEnumerable.GetEnumerator();
                            lock (Files)
                            {
                                Files.RemoveAt(0);
                            }
                        }
                    }

                }
                else
                {
                    // Follows a watcher error: events are turned back on, the directory is
                    // rescanned to catch files created meanwhile, and the call returns with
                    // Pending still false.
                    if (watcher.EnableRaisingEvents == false && Setting.EndAfterProcessing == false)
                    {
                        watcher.EnableRaisingEvents = true;
                        nextCheckForMoreFilesNotPickedUpByWatcher = DateTime.Now.AddMinutes(1);
                        AddCurrentFilesToList();
                        return;
                    }
                    if (Setting.EndAfterProcessing)
                    {
                        Finished = true;
                        Pending = true;
                        return;
                    }
                    else
                    {
                        // Files that stay in place after processing would be queued again by a
                        // rescan and reprocessed, so rescans run only when completed files are
                        // deleted or moved.
                        if (Setting.DeleteFileOnComplete || Setting.MoveIntoDirectoryOnComplete)
                        {
                            //if the system is deleting or moving the file, there has to be a check if there are missed files.
                            if (nextCheckForMoreFilesNotPickedUpByWatcher < DateTime.Now)
                            {
                                AddCurrentFilesToList();
                                nextCheckForMoreFilesNotPickedUpByWatcher = DateTime.Now.AddMinutes(1);
                            }
                        }

                    }
                    Pending = true;
                    return;
                }

            }

            if (DocumentManager != null)
            {
                var messages = DocumentManager.Messages;
            }

            bool processInlineMessages = false;
            // A false MoveNext means the file has no more documents; completion is handled below
            // in this same call.
            if (messageEnumerator.MoveNext())
            {
                // Exposes the source file name to the workflow before the error directory is
                // re-resolved, so that setting may refer to it.
                workflowInstance.SetVariable("DirectoryScannerFileName", currentFileName);
                directoryToMoveIntoOnError = workflowInstance.ProcessVariables(Setting.DirectoryToMoveIntoOnError);

                workflowInstance.AddActivity(FunctionHelpers.GetFunctionMessage(messageEnumerator.Current.ToString(), Setting.MessageType, Setting.MessageTypeOptions), Setting.Id);

                MessageLogger.Instance.AddMessage(new MessageEvent(workflowInstance.Message?.Text, workflowInstance, Setting.Id, LogItemStatus.Processing, LogItemDataType.Received));

                WorkflowRuntimeExecutionRequest? executionRequest;
                bool ownsExecutionRequest;
                // With tracing off executionTrace is null and MessageReceived is raised directly;
                // otherwise the trace wraps the call and records that the file's disposition waits
                // until its end.
                var executionTrace = BeginReceiverExecutionTrace(workflowInstance, out executionRequest, out ownsExecutionRequest);
                try
                {
                    if (executionTrace == null)
                    {
                        MessageReceived?.Invoke(this, ref workflowInstance);
                    }
                    else
                    {
                        InvokeMessageReceived(MessageReceived, ref workflowInstance, executionTrace, executionRequest);
                        executionTrace.Record(IntegrationHost.Types.WorkflowExecutionTraceLevel.Standard, executionRequest, workflowInstance, "receiver.disposition.requested", "deferred", "directory.file-eof");
                    }

                    // A receiver canceled during the handler is marked as completed for this
                    // workflow instance.
                    if (Status == FunctionProviderStatuses.Canceled)
                    {
                        workflowInstance.MarkReceiverAsCompleted(Setting);
                    }
                }
                finally
                {
                    // Runs even when a handler throws, so the trace begun above is always
                    // completed.
                    CompleteReceiverExecutionTrace(executionTrace, executionRequest, workflowInstance, ownsExecutionRequest);
                }
            }
            else
            {
                processInlineMessages = true;
            }

            // The manager is disposed and cleared before the file is deleted or moved, and
            // clearing it makes the next call take the next queued file.
            if (processInlineMessages)
            {
                #region Complete Processing FIle
                string filePath = DocumentManager.FilePath;
                DisposeDocumentManagerAndUnlockFile();
                if (Setting.DeleteFileOnComplete)
                {
                    File.Delete(filePath);
                }
                // A destination that cannot be created is reported with the directory and cause;
                // an existing file of the same name there is deleted first, since File.Move
                // without overwrite fails on it.
                if (Setting.MoveIntoDirectoryOnComplete)
                {
                    string pathString;
                    try
                    {
                        pathString = destinationDirectory;
                        System.IO.Directory.CreateDirectory(pathString);

                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Failed to move file after processing in the directory '" + destinationDirectory + "' due to " + ex.Message);
                    }
                    var destinationFilename = Path.Combine(pathString, fileName);

                    if (File.Exists(destinationFilename))
                    {
                        try
                        {
                            File.Delete(destinationFilename);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception($"Could not move file \"{filePath}\" after processing because the destination already has a file of the same name \"{destinationFilename}\" that could not be removed.", ex);
                        }
                    }

                    File.Move(filePath, destinationFilename);
                }
                #endregion

                // In end-after-processing mode the run finishes once the last queued file is
                // completed; otherwise Pending lets the next call continue.
                if (Files.Count == 0 && Setting.EndAfterProcessing)
                {
                    Finished = true;
                }
                Pending = true;
            }
        }

        /// <summary>
        /// Up to six exclusive-open probes, sleeping 100, 100, 100, 500, 500 and 500 ms after each
        /// failed one, at most 1.8 s in all. It returns at the first free probe and does not probe
        /// after the sixth sleep, so a file still locked then is opened anyway.
        /// </summary>
        private void WaitForFileToCopy()
        {

            FileInfo file = new FileInfo(Files[0].FullName);
            if (IsFileLocked(file))
            {
                Thread.Sleep(100);
            }
            else
            {
                return;
            }
            if (IsFileLocked(file))
            {
                Thread.Sleep(100);
            }
            else
            {
                return;
            }
            if (IsFileLocked(file))
            {
                Thread.Sleep(100);
            }
            else
            {
                return;
            }
            if (IsFileLocked(file))
            {
                Thread.Sleep(500);
            }
            else
            {
                return;
            }
            if (IsFileLocked(file))
            {
                Thread.Sleep(500);
            }
            else
            {
                return;
            }
            if (IsFileLocked(file))
            {
                Thread.Sleep(500);
            }

        }

        /// <summary>
        /// Refreshes the name and move target from the open file and the finished workflow's
        /// variables, so a completion move uses values set during the run.
        /// </summary>
        protected override void FunctionAllFunctionsSucceded(WorkflowInstance workflowInstance)
        {
            base.FunctionAllFunctionsSucceded(workflowInstance);
            try
            {
                if (DocumentManager != null)
                {
                    fileName = Path.GetFileName(DocumentManager.FilePath);
                    destinationDirectory = workflowInstance.ProcessVariables(Setting.DirectoryToMoveInto);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Acts only when a file is open and the workflow has errored. StopWorkflow sets the
        /// manager's stop request and leaves the file open and in place; MoveToDirectory and Delete
        /// dispose the reader and then relocate or remove the file.
        /// </summary>
        protected override void FunctionRollBack(WorkflowInstance workflowInstance)
        {
            base.FunctionRollBack(workflowInstance);
            if (DocumentManager == null)
                return;
            string filePath = DocumentManager.FilePath;
            if (workflowInstance.HasErrored)
            {
                try
                {
                    switch (Setting.ErrorAction)
                    {
                        case ErrorActions.StopWorkflow:
                            Manager.StopWorkflowRequestedByWorkflow = true;
                            break;
                        case ErrorActions.MoveToDirectory:
                            {
                                // A null FilePath returns early, leaving the manager and
                                // enumerator set.
                                if (DocumentManager.FilePath == null)
                                {
                                    Log.Instance.Debug($"DocumentManager.FilePath is null.  This is likely due to an error in the document manager.  The file will not be moved.");
                                    return;
                                }

                                var fileName = Path.GetFileName(DocumentManager.FilePath);

                                string pathString;
                                try
                                {
                                    pathString = directoryToMoveIntoOnError;
                                    System.IO.Directory.CreateDirectory(pathString);
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Failed to move errored file after processing in the directory '" + directoryToMoveIntoOnError + "' due to " + ex.Message);
                                }
                                var destinationFilename = Path.Combine(pathString, fileName);

                                if (File.Exists(destinationFilename))
                                {
                                    try
                                    {
                                        File.Delete(destinationFilename);
                                    }
                                    catch (Exception ex)
                                    {
                                        throw new Exception($"Could not move errored file \"{DocumentManager.FilePath}\" after processing because the destination already has a file of the same name \"{destinationFilename}\" that could not be removed.", ex);
                                    }
                                }
                                // Disposal comes after the destination is cleared and just before
                                // the move, so a failure earlier in this case leaves the file
                                // open.
                                DisposeDocumentManagerAndUnlockFile();

                                File.Move(filePath, destinationFilename);
                                break;
                            }
                        case ErrorActions.Delete:
                            try
                            {
                                if (filePath == null)
                                {
                                    Log.Instance.Debug($"DocumentManager.FilePath is null.  This is likely due to an error in the document manager.  The file will not be deleted.");
                                    return;
                                }
                                DisposeDocumentManagerAndUnlockFile();
                                File.Delete(filePath);
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("Failed to delete errored file after processing in the directory '" + filePath + "' due to " + ex.Message);
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Wraps any failure from the error action, combining the workflow's earlier
                    // ErrorMessage with the cause.
                    ErrorMessage = $"Failed to handle directory scanner error '{ErrorMessage}' due to '{ex.Message}'";
                    throw new Exception(ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Requires both to be non-null; afterwards DocumentManager is null, which FunctionGetNext
        /// reads as no file open.
        /// </summary>
        private void DisposeDocumentManagerAndUnlockFile()
        {
            DocumentManager.Dispose();
            DocumentManager = null;
            messageEnumerator.Dispose();
            messageEnumerator = null;
        }
    }
}
