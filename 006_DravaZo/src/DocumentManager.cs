/*
 * Indexes the messages of an HL7 v2 text file by byte offset so that any one of them can be reread
 * from disk, and splits files of other types into message texts. FastHL7Messages records where
 * each MSH line starts. It then serves text either by seeking to one offset or by streaming the
 * whole file through YieldText, which also swaps in edited texts, skips deleted messages and
 * appends messages held only in memory. Filtering, statistics, bulk updates and saving all walk
 * that stream. They learn the position of the current message from a private field that YieldText
 * sets just before each yield. FastHL7Message and FastHL7MessagesCollection expose those positions
 * as IDocumentManagerMessage objects, while DocumentManager reads whole message texts into an
 * observable list.
 */
namespace DravaZo
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using DravaZo;
    using DravaZo.MessageFilters;
    using DravaZo.MessageUpdaters;

    /// <summary>
    /// A message whose text is held directly in memory. It has no parsed structure, so GetPart and
    /// GetParts return null. FastMessagePointer stays -1 unless set, and
    /// FastHL7Messages.DeleteMessage treats -1 as a message to remove from AddedMessages by
    /// reference.
    /// </summary>
    public class DocumentManagerTextMessage : IDocumentManagerMessage
    {
        public DocumentManagerTextMessage(string message, int internalId)
        {
            this.Text = message;
            this.InternalID = internalId;
        }

        public int FastMessagePointer { get; set; } = -1;

        public bool IsValid { get; set; } = true;

        public string Text { get; set; }

        public int InternalID { get; set; }

        public bool JustReceived { get; set; } = true;

        public BasePart GetPart(PathSplitter path)
        {
            return null;
        }

        public List<BasePart> GetParts(PathSplitter path)
        {
            return null;
        }

        public override string ToString()
        {
            return this.Text;
        }

        public DateTime ReceivedDate { get; set; }

        public string ReceivedDateString
        {
            // Empty while ReceivedDate is unset (DateTime.MinValue). Otherwise it shows only the
            // 24-hour time, e.g. 14:05:09, and drops the day.
            get { return this.ReceivedDate == DateTime.MinValue ? "" : string.Format("{0:HH:mm:ss}", this.ReceivedDate); }
        }

        public string ReceivedDateTooltip
        {
            get { return ""; }
        }
    }

    /// <summary>
    /// Holds one file's messages as positions. Positions 0 to MessagePointers.Count-1 are file
    /// messages in file order, and the positions after them are AddedMessages in list order.
    /// FilePath must be set, by Load or by a copy or update, before any text can be read.
    /// </summary>
    public class FastHL7Messages
    {
        /// <summary>
        /// When true, MessageCount and the filtered yield methods go through
        /// FilteredMessagePointers instead of every message.
        /// </summary>
        public bool HasFilter = false;

        // Stored values for updating the file
        private string FilePath;

        // This holds the address of the byte in the file where the message starts
        public Collection<FastHL7MessagePointer> MessagePointers = new Collection<FastHL7MessagePointer>();
        /// <summary>
        /// Positions of the messages that passed the last SetFilter, in the ascending order
        /// YieldText produced them. The consumers walk this list in step with YieldText, so it must
        /// stay sorted.
        /// </summary>
        public Collection<int> FilteredMessagePointers = new Collection<int>();

        // This is used to set the surface data when the message is loaded into the editor
        public Collection<string> MessageTexts = new Collection<string>();

        /// <summary>
        /// Read by GetMessageStats before and after each message; while true, the statistics walk
        /// stops and reports itself cancelled.
        /// </summary>
        public bool updatingFilteredMessages = false;

        /// <summary>
        /// Validity keyed by position; a position with no entry reads as valid through
        /// FastHL7Message.IsValid.
        /// </summary>
        public Dictionary<int, bool> IsValidDictionary = new Dictionary<int, bool>();
        /// <summary>
        /// Value-to-occurrence counts. GetMessageStats replaces it at the start of each run, and
        /// AddStatistic increments it.
        /// </summary>
        public Dictionary<string, int> Statistics = new Dictionary<string, int>();

        // This is used to store the paths to message headers (date, message type etc)
        public Collection<FastHL7Header> MessageHeaders = new Collection<FastHL7Header>();
        private bool isCopyingFile;
        private readonly object copyFileLock = new object();

        /// <summary>
        /// Edited texts keyed by position. GetMessageText and YieldText return these in place of
        /// the file text until UpdateFastHL7Messages writes them into a new file and clears the
        /// dictionary.
        /// </summary>
        public Dictionary<int, string> UpdatedMessages = new Dictionary<int, string>();
        /// <summary>
        /// Messages held only in memory. They take positions after the last file message and are
        /// yielded after the file by YieldText.
        /// </summary>
        public List<IDocumentManagerMessage> AddedMessages = new List<IDocumentManagerMessage>();
        /// <summary>
        /// Position of the message YieldText yielded most recently. Loops over YieldText read it
        /// inside their body to know which message they hold, so it is only meaningful during that
        /// iteration.
        /// </summary>
        private int filterYieldTextPointerLocation = -1;

        /// <summary>
        /// Reindexes the file at the stored path, which may have been repointed by
        /// CopyFileToTempFile or UpdateFastHL7Messages since the first load.
        /// </summary>
        public void Load()
        {
            if (string.IsNullOrEmpty(this.FilePath))
            {
                throw new Exception("FastHL7Message cannot be loaded without passing a filepath unless it was previously loaded.");
            }
            
            this.Load(this.FilePath, "", 0);
        }
            
        public void Load(string filePath)
        {
            this.Load(filePath, "", 0);
        }

        /// <summary>
        /// Rebuilds only MessagePointers. The header and text collections are replaced with empty
        /// ones and stay empty, because only the pointer mode is enabled for this pass.
        /// </summary>
        public void Load(string filePath, string segment, int field)
        {
            this.MessageHeaders = new Collection<FastHL7Header>();
            this.MessageTexts = new Collection<string>();

            bool getPointers = true;
            bool getHeaders = false;
            bool getText = false;
            this.FilePath = filePath;

            // Open the file
            using (FileStream fileStream = File.OpenRead(filePath))
            {
                // The fields are passed by ref, so LoadStream appends straight into this object's
                // collections.
                this.LoadStream(fileStream, ref this.MessageHeaders, ref this.MessageTexts, int.MaxValue, getPointers, getHeaders, getText, segment, field);
            }
        }

        /// <summary>
        /// Removes a message in one of three ways chosen by its position. Its filter entry is
        /// dropped first. A -1 position means an in-memory message found by reference. A position
        /// past the file messages is an index into AddedMessages. A file message is only flagged as
        /// deleted, so every later position keeps its number.
        /// </summary>
        public void DeleteMessage(IDocumentManagerMessage message)
        {
            int pointer = message.FastMessagePointer;

            if (this.FilteredMessagePointers.Contains(pointer))
            {
                this.FilteredMessagePointers.Remove(pointer);
            }

            if (pointer == -1)
            {
                this.AddedMessages.Remove(message);
                return;
            }
            // Example: with 10 file messages, position 12 removes AddedMessages[2].
            if (pointer >= this.MessagePointers.Count)
            {
                this.AddedMessages.RemoveAt(pointer - this.MessagePointers.Count);
                return;
            }

            // FastHL7MessagePointer is a struct, so the indexer returns a copy. The flag only
            // takes effect once the modified copy is stored back.
            FastHL7MessagePointer fastHL7MessagePointer = this.MessagePointers[pointer];
            fastHL7MessagePointer.IsDeleted = true;
            this.MessagePointers[pointer] = fastHL7MessagePointer;
        }
        /// <summary>
        /// Reads exactly one message by seeking to the pointer's offset.
        /// </summary>
        public string GetMessageText(FastHL7MessagePointer fastHL7MessagePointer)
        {
            return this.GetMessageTexts(fastHL7MessagePointer, 1)[0];
        }
        /// <summary>
        /// Lookup order is an edited text, then the file, then the in-memory list. Example: with 5
        /// file messages and no edit at position 6, it returns AddedMessages[1].Text.
        /// </summary>
        public string GetMessageText(int zeroBasedIndex)
        {
            if (UpdatedMessages.ContainsKey(zeroBasedIndex))
            {
                return UpdatedMessages[zeroBasedIndex];
            }

            if (this.MessagePointers.Count > zeroBasedIndex)
            {
                return this.GetMessageTexts(this.MessagePointers[zeroBasedIndex], 1)[0];
            }

            return this.AddedMessages[zeroBasedIndex - this.MessagePointers.Count].Text;
        }

        /// <summary>
        /// File messages are numbered 1 upward by position, so position 0 gives 1. Added messages
        /// keep the InternalID they were created with.
        /// </summary>
        public int GetInternalId(int zeroBasedIndex)
        {
            if (this.MessagePointers.Count > zeroBasedIndex)
            {
                return zeroBasedIndex + 1;
            }

            return this.AddedMessages[zeroBasedIndex - this.MessagePointers.Count].InternalID;
            
        }

        /// <summary>
        /// Opens the file anew, seeks to the pointer's StartLocation and lets LoadStream read text
        /// from there. A messageCount of 0 reads to the end of the file. LoadStream inserts each
        /// text at the front, so several texts come back in reverse reading order; for a count of 1
        /// this makes no difference.
        /// </summary>
        public Collection<string> GetMessageTexts(FastHL7MessagePointer fastHL7MessagePointer, int messageCount)
        {
            try
            {
                bool getPointers = false;
                bool getHeaders = false;
                bool getText = true;
                Collection<FastHL7Header> messageHeaders = new Collection<FastHL7Header>();
                Collection<string> messages = new Collection<string>();
                
                if (this.FilePath == null)
                {
                    throw new Exception("Cannot GetMessage as the messageHeaders are not loaded");
                }
                // Open the file
                using (FileStream fileStream = File.OpenRead(this.FilePath))
                {
                    fileStream.Seek(fastHL7MessagePointer.StartLocation, SeekOrigin.Begin);
                    this.LoadStream(fileStream, ref messageHeaders, ref messages, messageCount == 0 ? int.MaxValue : messageCount, getPointers, getHeaders, getText, "", 10);
                }
                return messages;
            }
            catch (FileNotFoundException)
            {
                // A missing file gives one empty string, so the [0] lookup in GetMessageText still
                // succeeds.
                return new Collection<string>(){ "" };
            }
        }

        /// <summary>
        /// Counts, over the filtered messages, how often each value occurs at a path, including
        /// repeated fields. Messages with no value at the path are counted in NullCount. The result
        /// is null, with cancelled set, if an update of the filtered set is flagged or a path
        /// points past the segments or fields a message has.
        /// </summary>
        public MessageStats GetMessageStats(PathSplitter pathSplitter, out bool cancelled)
        {
            cancelled = false;
            this.Statistics = new Dictionary<string, int>();
            int nullCount = 0;
            try
            {
                if (updatingFilteredMessages)
                {
                    cancelled = true;
                    return null;
                }

                // YieldFilterText yields a single null when the filter matched nothing, which ends
                // the walk with empty statistics.
                foreach(string text in this.YieldFilterText())
                {
                    if (text == null)
                    {
                        break;
                    }
                    List<string> values = Message.GetValueWithoutIndexingIncludeRepeats(text, pathSplitter);
                    if (values.Count == 0)
                    { 
                        nullCount++;
                    }
                    else
                    {
                        foreach (string value in values)
                        {


                            // A message can have values at the path whose individual entries are
                            // null; those are not counted, and the message is not counted as null
                            // either.
                            if (value != null)
                            {
                                this.AddStatistic(value);
                            }
                        }
                    }

                    if (updatingFilteredMessages)
                    {
                        cancelled = true;
                        return null;
                    }
                }
            }
            // Updates may result in removal of required segments/fields resulting in an out of range error.
            catch (System.ArgumentOutOfRangeException)
            {
                cancelled = true;
                return null;
            }

            return new MessageStats() { Statistics = this.Statistics, NullCount = nullCount};
        }
        /// <summary>
        /// Reads a stream line by line and treats each line starting with MSH, after an optional
        /// leading VT byte, as the start of a message. getPointers records the byte offset of each
        /// message, getHeaders takes MSH-7 and MSH-9, and getText collects message texts. When a
        /// three-letter segment and a positive field are given, that field of every matching
        /// segment is counted into Statistics. Reading stops after maxResults messages.
        /// </summary>
        private void LoadStream(FileStream fileStream,
          ref Collection<FastHL7Header> messageHeaders,
          ref Collection<string> messageTexts,
          int maxResults,
          bool getPointers,
          bool getHeaders,
          bool getText, string segment, int field)
        {
            if (getPointers)
            {
                this.MessagePointers = new Collection<FastHL7MessagePointer>();
            }


            // The segment filter needs a three-character segment id, and field statistics need a
            // field number above zero; with segment "" neither runs.
            bool segmentFilterRequired = segment != null && segment.Length == 3;
            bool fieldStatsRequired = field > 0;

            //
            // https://www.hl7.org/documentcenter/public_temp_56A97524-1C23-BA17-0C812CC9BB807CC7/wg/conf/HL7MSH.htm
            // MSH-1 Field Separator
            // MSH-2 Encoding Characters
            // MSH-3-11 
            // MSH-9 Message Type
            // MSH-10 Message Control ID
            // MSH-11 Processing ID
            // MSH-12 Version ID

            var getOneImagesHeader = getHeaders;
            // Position of the separator that opens the header field being captured. It is reused
            // for both MSH-7 and MSH-9.
            int posOfMSH10 = 0;
            char[] segmentArray = segment.ToCharArray();

            FastHL7Header messageHeader = new FastHL7Header();
            // The first message keeps StartLocation 0, so it is read from the start of the file,
            // including any lines before its MSH.
            FastHL7MessagePointer currentMessage = new FastHL7MessagePointer() { FastHL7Messages = this };
            long currentPosition = 0;

            bool getNext = false;

            // Byte offset where the next line starts, tracked only until the terminator width is
            // settled, and raised by one for a stripped VT.
            long lastPos = 0;

            // True once the line terminator width is known. It starts true when no pointers are
            // collected, which skips the width detection entirely.
            bool foundMessagePointer = !getPointers;

            // Number of MSH lines seen minus one, so it stays -1 until the first one.
            int messageNo = -1;

            StringBuilder messageText = new StringBuilder();
            bool found = false;
            // Assumed byte length of the terminator after each line. It starts at 1 for a lone CR
            // or LF and becomes 2 once a two-byte terminator is detected.
            int ignoredLines = 1;

           
            using (StreamReader reader = new StreamReader(fileStream))
            {
                
                while (reader.ReadLine() is string line)
                {
                    int fieldCounter = 0;
                    found = false;
                    
                    if (line.Length > 3 && line[0] == (char)0x0B)
                    {
                        // Remove the ascii VT
                        line = line.Substring(1);
                        // Increase the number of characters to ignore
                        lastPos++;
                    }
                    // Identify the start of a message.
                    if (line.Length > 3 && line[0] == 'M' && line[1] == 'S' && line[2] == 'H')
                    {
                        if (getPointers)
                        {
                            // Subtract the amount of text captured this time round and store the start location for the previous message
                            currentPosition = ActualPosition(reader) - reader.CurrentEncoding.GetByteCount(line) - ignoredLines;
                            
                            // There is a danger that the first line of the message does not have line breaks exported... (at the time of writing we are unsure but have seen this in certain cases)
                            if (!foundMessagePointer && currentPosition != 0)
                            {
                                // Example without VT: the previous line ends at byte P and this
                                // line has L bytes plus CRLF. ActualPosition is then P+L+2, so the
                                // estimate is P+1 and differs from lastPos P; the terminator is
                                // taken as two bytes from here on and the estimate moves back to
                                // P. With LF only, the estimate is already P. A message found at
                                // offset 0 defers this check to the next MSH.
                                if (currentPosition != lastPos)
                                {
                                    ignoredLines++;
                                    currentPosition--;
                                }

                                foundMessagePointer = true;
                            }
                        }

                        if (getHeaders)
                        {
                            // MSH-1 is the separator itself, so the text between the 6th and 7th
                            // '|' is MSH-7 and the text between the 8th and 9th is MSH-9.
                            for (int i = 0; i < line.Length; i++)
                            {
                                if (line[i] == '|')
                                {
                                    fieldCounter++;
                                    if (getHeaders)
                                    {
                                        if (fieldCounter == 6)
                                        {
                                            posOfMSH10 = i;
                                        }
                                        else if (fieldCounter == 7)
                                        {
                                            messageHeader.Date = line.Substring(posOfMSH10 + 1, i - posOfMSH10 - 1);
                                        }
                                        else if (fieldCounter == 8)
                                        {
                                            posOfMSH10 = i;
                                        }
                                        else if (fieldCounter == 9)
                                        {
                                            messageHeader.MessageType = line.Substring(posOfMSH10 + 1, i - posOfMSH10 - 1);
                                        }
                                    }
                                }
                                else if (line[i] == '\\' && line[1] == 'F' && line[2] == '\\')
                                {
                                    i += 3;
                                }
                            }
                            messageHeaders.Add(messageHeader);
                            messageHeader = new FastHL7Header();
                        }

                        // A later MSH closes the previous message: its text is stored at the front
                        // and its pointer appended. The new pointer records this MSH's offset.
                        // messageNo still holds the previous number here, so Index is the new
                        // message's zero-based position, e.g. 1 at the second MSH.
                        if (messageNo > -1)
                        {
                            if (getText)
                            {
                                messageTexts.Insert(0, messageText.ToString());
                                messageText = new StringBuilder();
                            }
                            if (getPointers)
                            {
                                this.MessagePointers.Add(currentMessage);
                            }
                            currentMessage = new FastHL7MessagePointer() { StartLocation = currentPosition, FastHL7Messages = this ,  Index = messageNo + 1 };
                        }
                        messageNo++;

                        // Compared after the increment, so reaching the (maxResults+1)th MSH ends
                        // reading, once the text before it has been saved. With maxResults 1,
                        // reading stops at the second MSH with exactly one text.
                        if (messageNo == maxResults)
                        {
                            return;
                        }
                    }

                    if (segmentFilterRequired && line.Length > 3 && line[0] == segmentArray[0] && line[1] == segmentArray[1] && line[2] == segmentArray[2])
                    {
                        found = true;
                    }

                    if (found && fieldStatsRequired) {
                        // Counts separators after the segment id, then takes the text up to the
                        // next '|' as the value. Example for PID and field 3: in
                        // "PID|1||123^^^X|", the third '|' is at index 6, so the value is
                        // "123^^^X".
                        for (int i = 3; i < line.Length; i++)
                        {
                            if (line[i] == '|')
                            {
                                fieldCounter++;
                            }
                            else if (line[i] == '\\' && line[1] == 'F' && line[2] == '\\')
                            {
                                i += 3;
                            }

                            if (fieldCounter == field)
                            {
                                // End of the line
                                if (i == line.Length)
                                {
                                    this.AddStatistic("");
                                    break;
                                }

                                int posNextSeparator = line.IndexOf(@"|", i + 1);
                                // last column
                                if (posNextSeparator == -1)
                                {
                                    this.AddStatistic(line.Substring(i + 1));
                                    break;
                                }
                                else
                                {
                                    this.AddStatistic(line.Substring(i + 1, posNextSeparator - i - 1));
                                    break;
                                }
                            }
                        }
                    }

                    // Only lines longer than three characters go into the text, each ended with
                    // '\r', so blank lines are dropped.
                    if (getText && line.Length > 3)
                    {
                        messageText.Append(line);
                        messageText.Append('\r');
                    }

                    // Updated after every line until the terminator width is known, giving the
                    // offset where the next line begins for the comparison above.
                    if (! foundMessagePointer & getPointers)
                    {
                        lastPos = ActualPosition(reader);
                    }

                    
                }
            }
            // The last message is added at the end of the stream, so even a file with no MSH gets
            // one pointer at offset 0; YieldText relies on position 0 existing.
            if (getPointers)
            {
                this.MessagePointers.Add(currentMessage);
            }
            if (getHeaders)
            {
                messageHeaders.Add(messageHeader);
            }

            if (getText)
            {
                messageTexts.Insert(0, messageText.ToString());
            }
        }

        /// <summary>
        /// Rebuilds FilteredMessagePointers from every yielded message and returns how many passed.
        /// Invalid filters and ValidMessageFilter are ignored. A message must satisfy every
        /// remaining filter, and a filter is satisfied when any one of its values compares true.
        /// With no applicable filter, every message passes.
        /// </summary>
        public int SetFilter(List<MessageFilter> filters)
        {
            this.FilteredMessagePointers = new Collection<int>();
            int count=0;
            int filteredCount = 0;
            foreach(string text in this.YieldText())
            {

                bool doesNotPassFilter = false;
                foreach (MessageFilter filter in filters)
                {
                    if (filter.IsValid && !(filter is ValidMessageFilter))
                    {
                        // HasFilter is only turned on here, once an applicable filter is met; if
                        // none applies, it keeps its earlier value.
                        this.HasFilter = true;

                        List<string> values = null;
                        if (filter.IncludesRepeatFields)
                        {
                            values = Message.GetValueWithoutIndexingIncludeRepeats(text, filter.PathSplitter);
                        }
                        else
                        {
                            // Without repeats a single value is compared, which may be null when
                            // the path is absent.
                            values = new List<string>();
                            string value = Message.GetValueWithoutIndexing(text, filter.PathSplitter);
                            values.Add(value);
                        }
                        doesNotPassFilter = true;
                        foreach (string value in values)
                        {
                            

                            if (filter.Compare(value))
                            {
                                doesNotPassFilter = false;
                                break;
                            }
                        }

                        // Message failed to meet one of the specified criteria in the filter, no point proceeding
                        if (doesNotPassFilter)
                        {
                            break;
                        }
                    }
                }

                if (!doesNotPassFilter)
                {
                    filteredCount++;
                    // The position comes from YieldText. Deleted messages are never yielded, so
                    // they never enter the list.
                    this.FilteredMessagePointers.Add(this.filterYieldTextPointerLocation);
                }
                count++;
            }


            return filteredCount;
        }

        public void ClearFilter()
        {
            this.HasFilter = false;
            this.FilteredMessagePointers = new Collection<int>();
        }
        
        /// <summary>
        /// Copies the file and repoints FilePath only after the copy succeeds. The copy has the
        /// same bytes, so the existing offsets still apply to it. copyFileLock is shared with
        /// UpdateFastHL7Messages, so the two never overlap on one instance.
        /// </summary>
        public void CopyFileToTempFile(string oldFilePath, string filePath)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.copyFileLock, ref lockTaken);
                isCopyingFile = true;
                File.Copy(oldFilePath, filePath, true);
                this.FilePath = filePath;
            }
            finally
            {
                this.isCopyingFile = false;
                if (lockTaken)
                {
                    Monitor.Exit(this.copyFileLock);
                }
            }
        }

        /// <summary>
        /// Writes every message into a new temporary file and returns its path. Messages in the
        /// filter, or all messages when no filter is set, are passed through the updater; the rest
        /// are copied unchanged. It returns null when a filter is set but matched nothing.
        /// </summary>
        public string UpdateFastHL7Messages(MessageUpdater updater)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.copyFileLock, ref lockTaken);
                isCopyingFile = true;
                // GetTempFileName creates an empty file, which the writer then appends to using
                // the shared encoding.
                string tempFilePath = Path.GetTempFileName();
                Encoding encoding = Helpers.GetEncoding(false);
                using (StreamWriter file = new StreamWriter(tempFilePath, true, encoding))
                {
                    int index = 0;
                    int filterIndex = 0;
                    // Nothing in the filter - no point going through messages
                    if (this.HasFilter && this.FilteredMessagePointers.Count == 0)
                    {
                        return null; 
                    }
                    // One Message instance is reused; each step swaps in the next text and reloads
                    // it before the update.
                    Message message = new Message("", false, 1);

                    foreach (string text in this.YieldText())
                    {
                        string updatedMessage = null;
                        // filterIndex advances through the sorted filter list as matching
                        // positions go by. Example: with filtered positions [1, 4], messages 1 and
                        // 4 are updated and 0, 2 and 3 are written as they are.
                        if (! this.HasFilter || (filterIndex < this.FilteredMessagePointers.Count && this.FilteredMessagePointers[filterIndex] == this.filterYieldTextPointerLocation))
                        {
                            filterIndex++;
                            message.SetTextQuietly(text);
                            message.Reload();

                            updatedMessage = updater.Update(message).Text;
                        }
                        else
                        {
                            updatedMessage = text;
                        }
                        // Trailing CR and LF are stripped, then each message ends with CR plus
                        // Environment.NewLine, giving CR CR LF on Windows and CR LF on Unix.
                        updatedMessage = updatedMessage.TrimEnd("\r\n".ToCharArray());
                        updatedMessage = updatedMessage.TrimEnd("\r".ToCharArray());
                        updatedMessage = updatedMessage.TrimEnd("\n".ToCharArray());
                        updatedMessage = updatedMessage + "\r" + Environment.NewLine;
                        file.Write(updatedMessage);
                        index++;
                    }
                }
                // The edits are now in the written file, so the overrides are cleared and later
                // reads use the new path.
                this.UpdatedMessages = new Dictionary<int, string>();
                this.FilePath = tempFilePath;
                return this.FilePath;
            }
            finally
            {
                isCopyingFile = false;
                if (lockTaken)
                {
                    Monitor.Exit(this.copyFileLock);
                }
            }
        }

        /// <summary>
        /// Yields only the texts whose positions are in the filter, or every text when no filter is
        /// set. When a filter matched nothing, it yields a single null and stops, which callers
        /// such as GetMessageStats check for.
        /// </summary>
        public IEnumerable<string> YieldFilterText()
        {
            int counter = 0;
            int filterIndex = 0;

            if (this.HasFilter  && this.FilteredMessagePointers.Count == 0)
            {
                yield return null;
                yield break;
            }

            foreach (string text in this.YieldText())
            {
                // The next wanted filtered position is compared with the position YieldText just
                // set. Once the last one has been yielded, reading stops without scanning the rest
                // of the file.
                if (!this.HasFilter || this.FilteredMessagePointers[filterIndex] == this.filterYieldTextPointerLocation)
                {
                    filterIndex++;
                    yield return text;
                    if (this.HasFilter && this.FilteredMessagePointers.Count == filterIndex)
                    {
                        yield break;
                    }
                }
                                
                counter++;
            }
        }

        /// <summary>
        /// Like YieldFilterText, but it parses each text into one shared Message instance and
        /// stamps it with the message's position. The same object is yielded each time, so callers
        /// must copy anything they keep. An empty filter yields nothing.
        /// </summary>
        public IEnumerable<Message> YieldFilterHL7Message()
        {
            int counter = 0;
            int filterIndex = 0;

            Message message = new Message("",false,1);

            if (this.HasFilter && this.FilteredMessagePointers.Count == 0)
            {
                yield break;
            }

            foreach (string text in this.YieldText())
            {

                if (!this.HasFilter || this.FilteredMessagePointers[filterIndex] == this.filterYieldTextPointerLocation)
                {
                    filterIndex++;

                    message.IsLoaded = false;
                    message.Initialize(text, null, "", 0, 0, null);
                    message.Reload();
                    message.FastMessagePointer = this.filterYieldTextPointerLocation;

                    yield return message;
                    if (this.HasFilter && this.FilteredMessagePointers.Count == filterIndex)
                    {
                        yield break;
                    }
                }
                counter++;
            }
        }

        /// <summary>
        /// Parses every message, unfiltered and including added ones, into one shared Message
        /// instance that is overwritten on each step.
        /// </summary>
        public IEnumerable<Message> YieldHL7Message()
        {
            Message message = new Message("", false, 1);
            foreach (string text in this.YieldText())
            {
                message.SetTextQuietly(text);
                message.Reload();
                yield return message;
            }
        }

        /// <summary>
        /// Streams every message text in position order. Each text comes from UpdatedMessages when
        /// edited, otherwise from the file; deleted messages are skipped and AddedMessages follow
        /// at the end. The file stays open while the enumeration is suspended.
        /// </summary>
        public IEnumerable<string> YieldText()
        {
            if (this.FilePath == null)
            {
                throw new Exception("Cannot YieldText as the FastHL7Message is not loaded");
            }
            int yieldTextPointerLocation = -1;
            StringBuilder messageText = new StringBuilder();

            using (FileStream fileStream = File.OpenRead(this.FilePath))
            {
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    while (reader.ReadLine() is string line)
                    {
                        // 11 is the VT byte that can precede a message.
                        if (line.Length > 3 && line[0] == 11)
                        {
                            // Remove the ascii VT
                            line = line.Substring(1);
                        }
                        // Identify the start of a message.
                        if (line.Length > 3 && line[0] == 'M' && line[1] == 'S' && line[2] == 'H')
                        {
                            // A message is only complete when the next MSH appears, so the
                            // previous one is yielded here. Its position is still counted when it
                            // is deleted, keeping numbering aligned with MessagePointers.
                            if (yieldTextPointerLocation > -1)
                            {
                                if (!this.MessagePointers[yieldTextPointerLocation].IsDeleted)
                                {
                                    // Set before the yield so the caller's loop body sees the
                                    // position of the text it receives.
                                    this.filterYieldTextPointerLocation = yieldTextPointerLocation;
                                    if (this.UpdatedMessages.ContainsKey(yieldTextPointerLocation))
                                    {
                                        yield return this.UpdatedMessages[yieldTextPointerLocation];
                                    }
                                    else
                                    {
                                        yield return messageText.ToString();
                                    }
                                }
                                // Lines before the first MSH are not cleared, so they become part
                                // of the first message's text.
                                messageText = new StringBuilder();
                            }
                            yieldTextPointerLocation++;

                            
                        }

                        // Unlike LoadStream, every line is kept here, including blank ones, each
                        // ended with '\r'.
                        messageText.Append(line);
                        messageText.Append('\r');

                    }

                    // A file without any MSH is yielded as the single message at position 0, which
                    // Load always creates.
                    if (yieldTextPointerLocation == -1)
                    {
                        yieldTextPointerLocation = 0;
                    }

                    if (!this.MessagePointers[yieldTextPointerLocation].IsDeleted)
                    {
                        this.filterYieldTextPointerLocation = yieldTextPointerLocation;
                        if (this.UpdatedMessages.ContainsKey(yieldTextPointerLocation))
                        {
                            yield return this.UpdatedMessages[yieldTextPointerLocation];
                        }
                        else
                        {
                            yield return messageText.ToString();
                        }
                    }
                }
            }

            // Added messages continue the numbering after the file messages; a deleted added
            // message is already gone from the list.
            foreach (var message in this.AddedMessages)
            {
                yieldTextPointerLocation++;
                this.filterYieldTextPointerLocation = yieldTextPointerLocation;
                yield return message.ToString();
            }

        }


        /// <summary>
        /// Filtered count, or the number of file messages; in-memory additions are only counted
        /// when a filter includes their positions.
        /// </summary>
        public int MessageCount
        {
            get
            {
                if (this.HasFilter)
                {
                    return this.FilteredMessagePointers.Count;
                }

                return this.MessagePointers.Count;
            }

        }

        /// <summary>
        /// Starts a value at 1 on first sight and increments it afterwards; an empty string is a
        /// valid key.
        /// </summary>
        private void AddStatistic(string value)
        {
            if (this.Statistics.ContainsKey(value))
            {
                this.Statistics[value]++;
            }
            else
            {
                this.Statistics[value] = 1;
            }
        }

        /// <summary>
        /// Private StreamReader fields read by reflection. A lookup gives null if the runtime's
        /// StreamReader has no field of that name, and ActualPosition then throws.
        /// </summary>
        private static readonly FieldInfo charPosField = typeof(StreamReader).GetField("_charPos", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        private static readonly FieldInfo charLenField = typeof(StreamReader).GetField("_charLen", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        private static readonly FieldInfo charBufferField = typeof(StreamReader).GetField("_charBuffer", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);

        /// <summary>
        /// Returns the byte offset of the next character the reader will hand out.
        /// BaseStream.Position is where buffering stopped, so the bytes of the decoded but
        /// unconsumed characters are subtracted. Example: position 4096 with 60 ASCII characters
        /// still buffered gives 4036.
        /// </summary>
        private static long ActualPosition(StreamReader reader)
        {
            // shift position back from BaseStream.Position by the number of bytes read
            // into internal buffer.
            char[] chars = (char[])charBufferField.GetValue(reader);
            int charLen = (int)charLenField.GetValue(reader);
            int charPos = (int)charPosField.GetValue(reader);

            return reader.BaseStream.Position
                    - reader.CurrentEncoding.GetByteCount(chars, charPos, charLen - charPos);
        }
        /// <summary>
        /// Writes every message, edited texts and added messages included, each ending with CR plus
        /// Environment.NewLine.
        /// </summary>
        internal void Save(StreamWriter file)
        {
            foreach (string text in this.YieldText())
            {
                string filteredText = text;

                filteredText = filteredText.TrimEnd("\r\n".ToCharArray());
                filteredText = filteredText.TrimEnd("\r".ToCharArray());
                filteredText = filteredText.TrimEnd("\n".ToCharArray());
                filteredText = filteredText + "\r" + Environment.NewLine;
                file.Write(filteredText);
            }
        }
        /// <summary>
        /// Writes only the filtered messages with the same line ending as Save.
        /// </summary>
        internal void SaveFiltered(StreamWriter file)
        {
            foreach (string text in this.YieldFilterText())
            {
                string filteredText = text;

                filteredText = filteredText.TrimEnd("\r\n".ToCharArray());
                filteredText = filteredText.TrimEnd("\r".ToCharArray());
                filteredText = filteredText.TrimEnd("\n".ToCharArray());
                filteredText = filteredText + "\r" + Environment.NewLine;
                file.Write(filteredText);
            }
        }

        /// <summary>
        /// The message takes the position equal to the number of file messages plus its index in
        /// the list.
        /// </summary>
        internal void AddMessage(IDocumentManagerMessage message)
        {
            this.AddedMessages.Add(message);
           
        }
    }

    /// <summary>
    /// Where one file message starts and whether it is deleted. It is a value type, so changing a
    /// stored pointer means storing a modified copy back.
    /// </summary>
    public struct FastHL7MessagePointer
    {
        /// <summary>
        /// Byte offset of the message's MSH line, or 0 for the first message.
        /// </summary>
        public long StartLocation;
        
        public FastHL7Messages FastHL7Messages;
        public int Index;
        public bool IsDeleted;
        /// <summary>
        /// Reads the message from disk on each call.
        /// </summary>
        public override string ToString()
        {
            return "Pointer to " + this.FastHL7Messages.GetMessageText(this);
        }
    }

    public struct FastHL7Header
    {
        public string Date;

        public string MessageType;
        public override string ToString()
        {
            return this.Date.ToString() + " - " + this.MessageType;
        }
    }

    /// <summary>
    /// A message viewed by its position in a FastHL7Messages. Text and InternalID are fetched on
    /// every access, and the other members come from a parsed Message built on first use.
    /// </summary>
    public class FastHL7Message : IDocumentManagerMessage, INotifyPropertyChanged
    {
        private FastHL7Messages fastHL7Messages;



        
        public FastHL7Message(int current, FastHL7Messages fastHL7Messages)
        {
            this.FastMessagePointer = current;
            this.fastHL7Messages = fastHL7Messages;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        public override string ToString()
        {
            return this.Text;
        }
        /// <summary>
        /// The setter ignores values; edits reach the text only through
        /// FastHL7Messages.UpdatedMessages.
        /// </summary>
        public string Text
        {
            get
            {
                return this.fastHL7Messages.GetMessageText(this.FastMessagePointer);
            }
            set
            {
            }
        }
        public int InternalID
        {
            get
            {
                return this.fastHL7Messages.GetInternalId(this.FastMessagePointer);
            }
            set
            {
            }
        }
        /// <summary>
        /// Stored in the shared IsValidDictionary, so every view of the same position agrees; a
        /// change raises PropertyChanged for IsValid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (!this.fastHL7Messages.IsValidDictionary.ContainsKey(this.FastMessagePointer))
                    return true;
                return this.fastHL7Messages.IsValidDictionary[
                    this.FastMessagePointer];
            }
            set
            {
                this.fastHL7Messages.IsValidDictionary[
                    this.FastMessagePointer] = value;
                this.RaisePropertyChanged("IsValid");
            }
        }

        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new
                    PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Date and description members read from the parsed message, and their setters ignore
        /// values.
        /// </summary>
        public DateTime ReceivedDate { get => this.GetMessage().ReceivedDate; set { } }

        public bool JustReceived { get => false; set { } }

        public string MessageType { get => this.GetMessage().MessageType; set { } }
        public string MessageTypeDescriptionForMessagesList { get => this.GetMessage().MessageTypeDescriptionForMessagesList; set { } }

        public string ReceivedDateTooltip
        {
            get { return this.GetMessage().ReceivedDateTooltip; }
            set {  }
        }
        public string ReceivedDateString
        {
            get { return this.GetMessage().ReceivedDateString; }
            set {  }
        }

        public string MessageStory { get => this.GetMessage().MessageStory; set { } }

        public string GetMessageStory { get => this.GetMessage().GetMessageStory; set { } }

        private Message Message;
        public int FastMessagePointer { get; set; } = -1;

        /// <summary>
        /// Parses once and caches, so a text edited after the first call is not reflected in this
        /// view.
        /// </summary>
        public Message GetMessage()
        {
            if (this.Message == null)
            {
                this.Message = new Message(this.fastHL7Messages.GetMessageText(this.FastMessagePointer), true);
            }
            return this.Message;
        }

        public BasePart GetPart(PathSplitter path)
        {
            return this.GetMessage().GetPart(path);

        }

        public List<BasePart> GetParts(PathSplitter path)
        {
            return this.GetMessage().GetParts(path);
        }
    }

    public class MessageStats
    {
        public Dictionary<string,int> Statistics = new Dictionary<string, int>();
        public int NullCount = 0;
    }

    /// <summary>
    /// Read-only collection over FastHL7Messages that is also its own enumerator. It counts down
    /// from the number of messages, so enumeration runs from the last message to the first. Load,
    /// or the constructor that takes a FastHL7Messages, must supply the messages before anything
    /// else is used.
    /// </summary>
    public class FastHL7MessagesCollection : ICollection<IDocumentManagerMessage>, IEnumerator<IDocumentManagerMessage>
    {
        private FastHL7Messages FastHL7Messages;

        public FastHL7MessagesCollection()
        {

        }

        public void Load(string filePath)
        {
            this.FastHL7Messages = new FastHL7Messages();
            FastHL7Messages.Load(filePath);
            this.Reset();
        }

        /// <summary>
        /// Starts at the message count, ready for the first MoveNext to step onto the last message.
        /// </summary>
        public FastHL7MessagesCollection(FastHL7Messages fastHL7Messages)
        {
            this.FastHL7Messages = fastHL7Messages;
            if (fastHL7Messages.HasFilter)
            {
                this.current = this.FastHL7Messages.FilteredMessagePointers.Count;
            }
            else
            {
                this.current = this.FastHL7Messages.MessagePointers.Count + fastHL7Messages.AddedMessages.Count;
            }
        }

        /// <summary>
        /// With a filter, the filtered count; otherwise file messages plus in-memory ones.
        /// </summary>
        public int Count
        {
            get
            {
                return FastHL7Messages.HasFilter ? FastHL7Messages.MessageCount : FastHL7Messages.MessageCount + FastHL7Messages.AddedMessages.Count;
            }
        }

        public bool IsReadOnly
        {
            get
            { 
                return true; 
            }
        }

        public void Add(IDocumentManagerMessage item)
        {
            throw new NotSupportedException();
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public bool Contains(IDocumentManagerMessage item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fills the array in enumeration order, last message first; the array needs room from
        /// arrayIndex for Count items.
        /// </summary>
        public void CopyTo(IDocumentManagerMessage[] array, int arrayIndex)
        {
            var i = arrayIndex;
            foreach( var doc in this)
            {
                array[i++] = doc ;
            }
        }

        public bool Remove(IDocumentManagerMessage item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Each enumeration gets its own instance, so separate loops don't share the counter.
        /// </summary>
        public IEnumerator<IDocumentManagerMessage> GetEnumerator()
        {
            return new FastHL7MessagesCollection(this.FastHL7Messages);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new FastHL7MessagesCollection(this.FastHL7Messages);
        }

        int current;
        /// <summary>
        /// Builds a new view on every read. With a filter, the counter indexes the filtered
        /// position list; otherwise it is the position itself.
        /// </summary>
        public IDocumentManagerMessage Current
        {
            get 
            {
                if (this.FastHL7Messages.HasFilter)
                {
                    return new FastHL7Message(FastHL7Messages.FilteredMessagePointers[current], FastHL7Messages);
                }
                else
                {
                    return new FastHL7Message(current, FastHL7Messages);
                }
            }
        }

        object IEnumerator.Current => Current;

        public void Dispose()
        {
            
        }

        

        /// <summary>
        /// Example with 3 messages: the counter goes 3 to 2, 1 and 0, and the fourth call returns
        /// false.
        /// </summary>
        public bool MoveNext()
        {
            if (current > 0)
            {
                current--;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Sets the counter back to the same count the constructor uses.
        /// </summary>
        public void Reset()
        {
            this.current = this.FastHL7Messages.HasFilter ? this.FastHL7Messages.FilteredMessagePointers.Count : FastHL7Messages.MessagePointers.Count + this.FastHL7Messages.AddedMessages.Count;
        }
    }

    /// <summary>
    /// The messages of a document file. The file is split by message type: HL7 v2 starts a message at each MSH line
    /// (MLLP framing characters and batch FHS/BHS/BTS/FTS lines are dropped, segments end with a carriage return);
    /// CSV gives one message per record and Text one per line, after a header line and before a footer line when the
    /// options say so; Text can also be split by its delimiter or kept whole; Binary and DICOM give the whole file in
    /// base64; every other type gives the whole file. Lines end at LineSeperator (found from the text when Unspecified).
    /// </summary>
    public class DocumentManager : IDisposable
    {
        /// <summary>
        /// Reader of a YieldTexts enumeration that is still running, kept so Dispose can close it.
        /// </summary>
        private HL7StreamReader reader;

        public Functions.MessageTypes MessageType { get; set; } = Functions.MessageTypes.HL7V2;

        public Workflow.MessageTypeOptions.IMessageTypeOptions MessageTypeOptions { get; set; }

        /// <summary>Whether loaded HL7 messages are validated (and their story built) as they are read.</summary>
        public bool AutomaticValidation { get; set; } = true;

        public LineSeperators LineSeperator { get; set; } = LineSeperators.Unspecified;

        public string FilePath { get; private set; }

        public ObservableCollection<IDocumentManagerMessage> Messages { get; } = new ObservableCollection<IDocumentManagerMessage>();

        /// <summary>The messages a filter left, or null when no filter is set.</summary>
        public ObservableCollection<IDocumentManagerMessage> FilteredMessages { get; set; }

        /// <summary>The index in Messages of the message being viewed.</summary>
        public int CurrentDocumentIndex { get; set; }

        /// <summary>Reads every message of a file into Messages (after the ones there when append).</summary>
        public void Load(string filePath, bool append)
        {
            if (!append)
            {
                this.Messages.Clear();
                this.FilteredMessages = null;
                this.CurrentDocumentIndex = 0;
            }
            foreach (string text in this.YieldTexts(filePath))
            {
                // Ids continue after the messages already present, so appending to 4 messages
                // starts at 5.
                this.Messages.Add(this.MessageType == Functions.MessageTypes.HL7V2
                    ? new Message(text, this.AutomaticValidation, this.Messages.Count + 1)
                    : new DocumentManagerTextMessage(text, this.Messages.Count + 1));
            }
        }

        /// <summary>Reads the messages of a file one at a time; the file stays open until the end or Dispose.</summary>
        public IEnumerable<IDocumentManagerMessage> YieldDocuments(string filePath)
        {
            int internalId = 0;
            foreach (string text in this.YieldTexts(filePath))
            {
                yield return new DocumentManagerTextMessage(text, ++internalId);
            }
        }

        public void Delete(IDocumentManagerMessage message)
        {
            this.Messages.Remove(message);
            this.FilteredMessages?.Remove(message);
        }

        public void Dispose()
        {
            this.reader?.Dispose();
            this.reader = null;
        }

        /// <summary>
        /// An iterator, so FilePath is set, and the file opened, only when enumeration starts.
        /// </summary>
        private IEnumerable<string> YieldTexts(string filePath)
        {
            this.FilePath = filePath;
            if (this.MessageType == Functions.MessageTypes.Binary || this.MessageType == Functions.MessageTypes.DICOM)
            {
                // The whole file is one message as base64 text.
                yield return Convert.ToBase64String(File.ReadAllBytes(filePath));
                yield break;
            }

            var textOptions = this.MessageTypeOptions as Workflow.MessageTypeOptions.ITextMessageTypeOptions;
            var csvOptions = this.MessageTypeOptions as Workflow.MessageTypeOptions.ICsvMessageTypeOptions;
            // CSV is always one message per line. Text is too when it has no text options or its
            // options ask for it.
            bool linePerMessage = this.MessageType == Functions.MessageTypes.CSV
                || (this.MessageType == Functions.MessageTypes.Text && (textOptions == null || textOptions.MessageDivisionType == Workflow.MessageTypeOptions.TextMessageDivisionType.LinePerMessage));
            if (this.MessageType != Functions.MessageTypes.HL7V2 && !linePerMessage)
            {
                string text = File.ReadAllText(filePath, Helpers.GetEncoding(false));
                if (this.MessageType == Functions.MessageTypes.Text && textOptions?.MessageDivisionType == Workflow.MessageTypeOptions.TextMessageDivisionType.SplitByCharacters && !string.IsNullOrEmpty(textOptions.Delimiter))
                {
                    // Escape sequences typed into the option become real characters. Example:
                    // "\r\n" written as four characters becomes CR LF.
                    string delimiter = textOptions.Delimiter.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t");
                    foreach (string part in text.Split(delimiter))
                    {
                        // Parts that are empty or only whitespace are dropped, so ";" splits
                        // "a;;b" into "a" and "b".
                        if (part.Trim().Length > 0)
                            yield return part;
                    }
                }
                else
                {
                    yield return text;
                }
                yield break;
            }

            // Closes the reader of any earlier enumeration still open, so only one enumeration per
            // manager reads at a time.
            this.Dispose();
            this.reader = new HL7StreamReader(filePath, Helpers.GetEncoding(false), this.LineSeperator);
            using (var fileReader = this.reader)
            {
                if (linePerMessage)
                {
                    // Text options win over CSV options, and either flag defaults to false.
                    bool skipHeader = textOptions?.HasHeader ?? csvOptions?.HasHeader ?? false;
                    bool skipFooter = textOptions?.HasFooter ?? csvOptions?.HasFooter ?? false;
                    string pending = null;
                    while (fileReader.ReadLine() is string rawLine)
                    {
                        string line = rawLine.Trim('\n', '\r');
                        // Blank lines are skipped before the header check, so the header is the
                        // first non-blank line.
                        if (line.Trim().Length == 0)
                            continue;
                        if (skipHeader)
                        {
                            skipHeader = false;
                            continue;
                        }
                        // The footer is the last line, so each line is held back until the next one is read.
                        if (pending != null)
                            yield return pending;
                        // Example with header and footer: "h", "a", "b", "f" yields "a" and "b",
                        // because "f" is still pending when the file ends.
                        pending = line;
                    }
                    if (pending != null && !skipFooter)
                        yield return pending;
                }
                else
                {
                    var message = new StringBuilder();
                    while (fileReader.ReadLine() is string rawLine)
                    {
                        // Strips VT, FS, CR and LF from both ends. Leading spaces stay in the text
                        // and are only ignored when recognising a segment name.
                        string line = rawLine.Trim('\v', '\x1c', '\n', '\r');
                        string header = line.TrimStart();
                        // Blank lines and batch or file header and trailer lines are not part of
                        // any message.
                        if (header.Length == 0 || header.StartsWith("FHS", StringComparison.Ordinal) || header.StartsWith("BHS", StringComparison.Ordinal)
                            || header.StartsWith("BTS", StringComparison.Ordinal) || header.StartsWith("FTS", StringComparison.Ordinal))
                            continue;
                        // Lines before the first MSH stay in the buffer and become the start of
                        // the first message.
                        if (header.StartsWith("MSH", StringComparison.Ordinal) && message.Length > 0)
                        {
                            yield return message.ToString();
                            message.Clear();
                        }
                        message.Append(line).Append('\r');
                    }
                    // The last message has no following MSH, so it is yielded once the file ends.
                    if (message.Length > 0)
                        yield return message.ToString();
                }
            }
            // Reached only when the enumeration runs to its end; the using block has already
            // disposed the reader.
            this.reader = null;
        }
    }
}
