/*
 * Writes each workflow message to a file path resolved per workflow instance and, when
 * MoveIntoDirectoryOnComplete is set, moves finished files into a completion directory. Text-like
 * messages are appended, with an optional header and a line break, using the encoding picked in
 * FunctionPrepare. Binary messages (decoded from base64) and DICOM messages are written whole.
 * recordCount, lastFilePath and lastDirectory carry state between sends. A file is moved when its
 * record count reaches MaxRecordsPerFile, when the resolved path differs from the previous send's,
 * or when the sender is closed.
 */
using System;
using System.Text;
using System.IO;
using DravaZo.Notifications;
using DravaZo.MessageLog;
using DravaZo.Functions.Settings.Senders;
using DravaZo;
using DravaZo.Execution;
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions.Senders
{
    public class FileWriterSender :

        Sender
        , ISender, IFunctionProvider
    {
        public FileWriterSender()
        {
        }

        /// <summary>
        /// Casts the inherited base setting on every access, so a base setting of another type
        /// throws InvalidCastException here.
        /// </summary>
        public IFileWriterSenderSetting Setting
        {
            get { return (IFileWriterSenderSetting)this.baseSetting; }
        }

        /// <summary>
        /// Counts records written since the last successful move; only MoveFile(string, string)
        /// resets it.
        /// </summary>
        private int recordCount = 0;
        private System.Text.Encoding encoding = System.Text.Encoding.Default;
        protected override void FunctionPrepare(WorkflowInstance workflowInstance)
        {
            this.encoding = Helpers.GetEncoding(true);

        }

        /// <summary>
        /// Creates the parent folder of the target file and, when moving is enabled, the completion
        /// folder; Directory.CreateDirectory does nothing for folders that already exist.
        /// </summary>
        private void EnsureFullDirectoryPathExists(WorkflowInstance workflowInstance)
        {
            FileInfo fileInfo = new FileInfo(Setting.FilePathToWriteRuntimeValue(workflowInstance));
            Directory.CreateDirectory(fileInfo.DirectoryName);
            if (this.Setting.MoveIntoDirectoryOnComplete)
            {
                Directory.CreateDirectory(this.Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance));
            }

        }

        /// <summary>
        /// Moves the file written by the last send using the path and directory saved at the end of
        /// FunctionSendCore, because no workflow instance is available here.
        /// </summary>
        protected override void FunctionClosed()
        {
            if (this.Setting.MoveIntoDirectoryOnComplete)
            {
                MoveFile();
            }
        }
        protected override void FunctionSendCore(WorkflowInstance workflowInstance, WorkflowExecutionTraceContext traceContext, WorkflowRuntimeExecutionRequest executionRequest)
        {
           
            DravaZo.MessageLog.MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent(workflowInstance.Message?.Text, workflowInstance, this.Setting.Id, LogItemStatus.Processing, LogItemDataType.Sent));

            string filepath = Setting.FilePathToWriteRuntimeValue(workflowInstance);
            Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance);

            // When the resolved path changes between sends, the previous file is moved first, so
            // each distinct path is moved once it stops being written to.
            if (this.Setting.MoveIntoDirectoryOnComplete && lastFilePath != "" && lastFilePath != filepath)
            {
                MoveFile(lastFilePath, lastDirectory);
            }
            // Null or empty message text skips the write, but the limit check and the completed
            // event below still run.
            if (null != workflowInstance.Message && workflowInstance.Message.Text != null && "" != workflowInstance.Message.Text)
            {
                recordCount++;
                EnsureFullDirectoryPathExists(workflowInstance);
                // Binary message text is decoded from base64 and WriteAllBytes replaces any
                // existing file content rather than appending to it.
                if(this.Setting.MessageType == MessageTypes.Binary)
                {
                    //write binary as data in base64 string format
                    File.WriteAllBytes(filepath, Convert.FromBase64String(workflowInstance.Message.Text));
                }
                else
                {
                    if (workflowInstance.Message is DicomMessage)
                    {
                        File.WriteAllBytes(filepath, ((DicomMessage)workflowInstance.Message).DicomBytes);
                    }
                    else
                    {
                        if (Setting.MessageType == MessageTypes.CSV && Setting.MessageTypeOptions is DravaZo.Workflow.MessageTypeOptions.ICsvMessageTypeOptions)
                        {
                            // Runs before the append so that a header is placed at the top of a
                            // file that does not yet exist.
                            AddHeaderIfRequired(workflowInstance, filepath, ((DravaZo.Workflow.MessageTypeOptions.ICsvMessageTypeOptions)Setting.MessageTypeOptions).HeaderRuntimeValue(workflowInstance));
                        }
                        if (Setting.MessageType == MessageTypes.Text && Setting.MessageTypeOptions is DravaZo.Workflow.MessageTypeOptions.ITextMessageTypeOptions)
                        {
                            AddHeaderIfRequired(workflowInstance, filepath, ((DravaZo.Workflow.MessageTypeOptions.ITextMessageTypeOptions)Setting.MessageTypeOptions).HeaderRuntimeValue(workflowInstance));
                        }

                        string postfix = "";
                        // HL7V2 messages get a trailing line break only when more than one record
                        // goes into a file; every other text type always gets one.
                        if (Setting.MessageType == MessageTypes.HL7V2)
                        {
                            if (this.Setting.MaxRecordsPerFile > 1)
                            {
                                postfix = Environment.NewLine;
                            }
                        }
                        else
                        {
                            postfix = Environment.NewLine;
                        }
                        // An IOException triggers one retry after 200 ms; a second failure
                        // propagates to the caller.
                        try
                        {
                            File.AppendAllText(filepath, workflowInstance.Message.Text + postfix, encoding);
                        }
                        catch (IOException)
                        {
                            System.Threading.Thread.Sleep(200);
                            File.AppendAllText(filepath, workflowInstance.Message.Text + postfix, encoding);
                        }
                    }                 

                }
            }
            // When moving is disabled, recordCount is never reset, so once it reaches the limit
            // this branch is taken on every later send, and MoveFile then returns without doing
            // anything.
            if (this.Setting.MaxRecordsPerFile <= recordCount)
            {
                MoveFile(workflowInstance);
            }

            //Balancing Event
            DravaZo.MessageLog.MessageLogger.Instance.AddMessage(new DravaZo.MessageLog.MessageEvent("", workflowInstance, this.Setting.Id, LogItemStatus.Completed, LogItemDataType.Sent));
            // Saved after the send so that the next call, and FunctionClosed, can move this file.
            lastFilePath = filepath;
            lastDirectory = Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance);
        }

        private void AddHeaderIfRequired(WorkflowInstance workflowInstance, string filepath, string headers)
        {
            // The header is written only when the file does not exist yet, so each new file gets
            // it once; a null or empty header writes nothing.
            if (null != headers && "" != headers && !File.Exists(filepath))
            {
                File.AppendAllText(filepath, headers + Environment.NewLine, encoding);
            }
        }

        private string lastFilePath = "";
        private string lastDirectory = "";
        private void MoveFile()
        {
            MoveFile(lastFilePath, lastDirectory);
        }
        private void MoveFile(WorkflowInstance workflowInstance)
        {
            MoveFile(Setting.FilePathToWriteRuntimeValue(workflowInstance), Setting.DirectoryToMoveIntoRuntimeValue(workflowInstance));
        }
        /// <summary>
        /// Does nothing unless the file exists and moving is enabled; a successful move also resets
        /// recordCount.
        /// </summary>
        private void MoveFile(string file, string directory)
        {
            if (File.Exists(file) && this.Setting.MoveIntoDirectoryOnComplete)
            {
                recordCount = 0;

                FileInfo outfile = new FileInfo(file);
                // Joining the name without its extension back to its extension gives the original
                // file name, which is tried first.
                string fileName = outfile.Name.Substring(0, outfile.Name.Length - outfile.Extension.Length) + outfile.Extension;
                int duplicateIndex = 0;
                // On a name clash, the current time (format yyyyMMddhhmmss) and a counter are
                // added before the extension, e.g. out.csv becomes out<time>-1.csv, then
                // out<time>-2.csv, until no file of that name exists.
                while (File.Exists(Path.Combine(directory, fileName)))
                {
                    duplicateIndex++;
                    fileName = outfile.Name.Substring(0, outfile.Name.Length - outfile.Extension.Length) + string.Format("{0:yyyyMMddhhmmss}", DateTime.Now) + "-" + duplicateIndex + outfile.Extension;
                }
                File.Move(file, Path.Combine(directory, fileName));
            }
        }


    }
}
