/*
 * Holds one HL7 v2 message as text and splits it into Segment parts keyed by segment name, with
 * fields, components and subcomponents reached through PathSplitter paths. Reload reads the MSH
 * line first to pick the separators, message type, version and description manager, and then lets
 * the base class rebuild the child parts through LoadChildParts and GetSegments. A message built
 * from a pointer stays unparsed until LoadMessageFromPointer fetches its text from the
 * FastHL7Messages store. CreatePart makes a missing path exist by appending separators to the text
 * and reloading. The static GetValueWithoutIndexing methods read values straight from raw text
 * without building parts, and BeginUpdate/EndUpdate hold back Reload while edits are batched.
 */
using System;
using DravaZo.MessageHighlighters;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;

namespace DravaZo;

public class Message : BasePart, IComparable, IComparer, IEquatable<Message>, IDisposable, IDocumentManagerMessage
{
    public int FastMessagePointer { get; set; } = -1;
    /// <summary>
    /// Index into fastHL7Messages used to fetch this message's text on first load; it also becomes
    /// InternalID at that point.
    /// </summary>
    private int currentPointer;
    FastHL7Messages fastHL7Messages;
    /// <summary>
    /// Starts true so messages built from text never consult the pointer store; only the pointer
    /// constructor clears it.
    /// </summary>
    private bool IsPointerLoaded = true;


    /// <summary>
    /// Defers all parsing: the text is fetched and parsed only when LoadMessageFromPointer first
    /// runs, for example through the InternalID getter or ReceivedDateTooltip.
    /// </summary>
    public Message(int currentPointer, FastHL7Messages fastHL7Messages)
    {
        IsPointerLoaded = false;
        this.currentPointer = currentPointer;
        this.fastHL7Messages = fastHL7Messages;
    }

    /// <summary>
    /// When true, Reload computes validation results and the message story, and the description
    /// manager's DataTableUpdated event is forwarded; when false, GetSegments reuses existing
    /// Segment objects instead of creating new ones.
    /// </summary>
    bool IsShown;

    private string header = "";
    private string messageType = "";

    private string currentSegmentDescriptionProperty = "";
    private string currentSegmentDocumentation = "";
    private string messageStoryProperty;
    private bool isValidProperty = true;
    /// <summary>
    /// Line-break alternatives handed to Split when SplitMessageIntoSegment breaks text into lines;
    /// ActualSegmentSeperator is what ToString writes between segments and what GetSegments adds
    /// when it computes offsets.
    /// </summary>
    private string segmentSeperator = "\r\n|\r|\n";
    public string ActualSegmentSeperator = "\r";
    private string fieldSeperator = "|";
    private string componentSeperator = "^";
    private string subComponentSeperator = "&";
    private string fieldRepeatSeperator = "~";
    private string escapeCharacterSeperator = "\\";
    private string titleProperty = "The Title";
    private bool justReceivedProperty = false;
    /// <summary>
    /// Default version until an MSH-12 value is found in GetMessageHeader.
    /// </summary>
    private string hl7VersionProperty = "2.5.1";

    /// <summary>
    /// Chains to the two-argument constructor, so the text is already parsed by the time InternalID
    /// is set.
    /// </summary>
    public Message(string text, bool isShown, int internalId)
        : this(text, isShown)
    {
        InternalID = internalId;
    }
    /// <summary>
    /// The base part gets the text with no parent, an empty name and zero positions; Load then
    /// parses it straight away.
    /// </summary>
    public Message(string text, bool isShown)
        : base(text, null, "", 0, 0)
    {
        IsShown = isShown;
        Load();
    }
    public event EventHandler DescriptionManagerUpdated;
    public event EventHandler Reloaded;

    /// <summary>
    /// Has an effect only on the first call for a pointer-backed message. The flag is set before
    /// Initialize and Reload, so any InternalID read made during them does not re-enter this
    /// method.
    /// </summary>
    public void LoadMessageFromPointer()
    {
        if (!IsPointerLoaded)
        {
            IsPointerLoaded = true;
            Initialize(fastHL7Messages.GetMessageText(currentPointer), null, "", 0, 0);
            InternalID = currentPointer;
            Reload();

        }
    }

    public void SetMessage(string text)
    {
        SetText(text);
        Reload();
    }
    /// <summary>
    /// Returns at once while BeginUpdateCount is above zero; EndUpdate calls Reload again once the
    /// count drops back. The header must be parsed before base.Reload, because GetMessageHeader
    /// sets the separators and creates the DescriptionManager that GetSegments reads for each
    /// segment's description.
    /// </summary>
    public override void Reload()
    {
        if (BeginUpdateCount > 0)
            return;

        Header = GetMessageHeader(Text);

        // Reset on every reload, so offsets computed in GetSegments always assume a one-character
        // separator.
        ActualSegmentSeperator = "\r";


        base.Reload();
        if (this.IsShown)
        {
            // Validation and the story are only built for shown messages, so ValidationResults
            // stays unset for hidden ones.
            ValidationResults = ValidationManager.Instance.GetValidationResults(this);
            UpdateMessageStory();
        }
        RaiseAllSegmentsChanged();
        if (Reloaded != null)
            Reloaded(this, null);
    }

    /// <summary>
    /// ChildParts is built from the dictionary values; CreatePart reads Segments.Values.Last() as
    /// the segment it has just appended.
    /// </summary>
    protected override void LoadChildParts()
    {
        Segments = GetSegments(this);
        ChildParts = Segments.Values.Cast<BasePart>().ToList();
    }

    public bool GetIsShown()
    {
        return IsShown;
    }

    public string Header
    {
        get
        {
            return header;
        }
        set
        {
            header = value;
            RaisePropertyChanged("Header");
        }
    }

    public event TextUpdatedEventHandler TextUpdated;


    public string MessageType
    {
        get
        {
            return messageType;
        }
        set
        {
            messageType = value;
            RaisePropertyChanged("MessageType");
        }
    }

    /// <summary>
    /// An empty string is stored as "Unknown Segment"; null is stored as given.
    /// </summary>
    public string CurrentSegmentDescription
    {
        get
        {
            return currentSegmentDescriptionProperty;
        }
        set
        {
            if (value == "")
                value = "Unknown Segment";
            currentSegmentDescriptionProperty = value;
            RaisePropertyChanged("CurrentSegmentDescription");
        }
    }
    public string CurrentSegmentDocumentation
    {
        get
        {
            return currentSegmentDocumentation;
        }
        set
        {
            if (value == "")
                value = "Unknown Segment";
            currentSegmentDocumentation = value;
            RaisePropertyChanged("CurrentSegmentDocumentation");
        }
    }


    /// <summary>
    /// Without a description manager, the raw MessageType value is returned.
    /// </summary>
    public string MessageTypeDescription
    {
        get
        {
            if (DescriptionManager != null)
                return DescriptionManager.GetMessageTypeDescription(this);
            else
                return MessageType;
        }
    }

    /// <summary>
    /// Chooses the list text by SharedSettings.MessageListDescriptionField. "Patient" gives the
    /// identifier from PID-3.1, or from PID-2.1 when that is empty, followed by "family, given"
    /// from PID-5.1 and PID-5.2. For example, "(12345) Smith, John", or just ", " when all of them
    /// are empty. "ControlId" gives the raw MSH-10.1 text, and any other value gives
    /// MessageTypeDescription.
    /// </summary>
    public string MessageTypeDescriptionForMessagesList
    {
        get
        {
            if (SharedSettings.MessageListDescriptionField == "Patient")
            {
                // GetPartNiceText trims and XML-escapes the value, so the list text is already
                // escaped.
                string mrn = GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 3, 1));
                if (string.IsNullOrEmpty(mrn))
                    mrn = GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 2, 1));
                string name = GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 5, 1)) + ", " + GetPartNiceText(new PathSplitter(SegmentsEnum.PID, 5, 2));
                if (!string.IsNullOrEmpty(mrn))
                    name = "(" + mrn + ") " + name;
                return name;
            }
            else if (SharedSettings.MessageListDescriptionField == "ControlId")
            {
                return GetPartText(new PathSplitter(SegmentsEnum.MSH, 10, 1));
            }
            else
                return MessageTypeDescription;

        }
    }

    /// <summary>
    /// Builds the story on demand the first time it is read while still empty.
    /// </summary>
    public string GetMessageStory
    {
        get
        {
            if (string.IsNullOrEmpty(MessageStory))
                UpdateMessageStory();
            return MessageStory;
        }
    }


    /// <summary>
    /// Keys are the three-letter segment name for the first occurrence and name plus "[n]" for
    /// later ones, for example "OBX", "OBX[2]", "OBX[3]".
    /// </summary>
    public Dictionary<string, Segment> Segments { get; private set; }

    public Segment CurrentSegment
    {
        get
        {
            return (Segment)CurrentChildPart;
        }
    }

    /// <summary>
    /// Returns the current child's path when a segment is selected, otherwise the MSH header line.
    /// </summary>
    public override string GetCurrentPath()
    {
        if (CurrentChildPart != null)
            return CurrentChildPart.GetCurrentPath();
        else
            return Header;
    }

    /// <summary>
    /// Makes the given path exist by appending separators (or a whole segment) to the text,
    /// creating each missing parent level first by recursing, and then returns the part found by
    /// GetPart. Throws on an invalid path, and returns null for any termination point not handled
    /// below.
    /// </summary>
    internal BasePart CreatePart(PathSplitter path, string fromValue)
    {
        if (path.IsInvalidBecauseOfError || !path.IsValid)
            throw new System.Exception("Invalid HL7 Path.  " + path.InvalidReason);

        if (path.PathTerminationPoint == PathTypes.SegmentIndex ||
            path.PathTerminationPoint == PathTypes.Segment)
        {
            int segmentIndex = path.SegmentIndexInt;
            if (segmentIndex > 1)
            {

                // A prefix match counts both "OBX" and "OBX[2]"-style keys.
                int copyOfSameSegment = Segments.Count(x => x.Key.StartsWith(path.Segment, StringComparison.Ordinal));
                if (copyOfSameSegment + 1 < segmentIndex)
                {
                    var sb = new StringBuilder(Text);
                    for (int i = 0; i < (segmentIndex - (copyOfSameSegment + 1)); i++)
                    {

                        sb.Append("\r" + path.Segment + Message.FieldSeperator + Message.FieldSeperator);
                    }
                    SetTextQuietly(sb.ToString());
                }
            }

            // The requested segment text always goes at the end; after Reload it is the last
            // dictionary value.
            SetTextQuietly(Text + "\r" + fromValue);
            Reload();
            return Segments.Values.Last();
        }
        else if (path.PathTerminationPoint == PathTypes.FieldRepeatIndex)
        {
            // A repeat needs its field first, so the field path without a repeat index is looked
            // up or created.
            var getRelatedPath = new PathSplitter(path.ToFieldTerminatingPath());
            var field = GetPart(getRelatedPath);
            if (field == null)
            {

                field = CreatePart(getRelatedPath, getRelatedPath.Field);
                field.Load();

            }

            // The number of existing related repeats plus one is taken as the current repeat
            // count. When it is above one, the last repeat is addressed with "[n]" and padded from
            // there.
            var actualCount = ((Field)field).GetRelatedRepeatField().Count;
            actualCount += 1;
            if (actualCount > 1)
            {
                getRelatedPath = new PathSplitter(getRelatedPath + "[" + actualCount + "]");
                field = GetPart(getRelatedPath);
            }
            // Appends one repeat separator for each missing repeat. For example, an actualCount of
            // 2 and a wanted repeat 4 add two separators. PadRight throws if the wanted repeat is
            // lower than actualCount.
            var lastFewCharacters = "".PadRight(path.FieldRepeatIndexInt - actualCount, Convert.ToChar(Message.FieldRepeatSeperator));
            // The field is edited quietly, then its parent's text is rebuilt from the children and
            // reloaded, so the new repeats become parts before GetPart looks them up.
            field.SetTextQuietly(field.Text + lastFewCharacters);

            field.Reload();
            field.RebuildParentTextQuietly();
            field.Parent.Reload();
            return GetPart(path);
        }
        else if (path.PathTerminationPoint == PathTypes.Component)
        {
            // The parent is either the plain field or, when the path names a repeat, that specific
            // repeat, created if missing.
            BasePart field = null;
            if (string.IsNullOrEmpty(path.FieldRepeatIndex))
            {
                var getRelatedPath = new PathSplitter(path.ToFieldTerminatingPath());
                field = GetPart(getRelatedPath);
                if (field == null)
                {
                    field = CreatePart(getRelatedPath, getRelatedPath.Field);
                    if (field == null)
                        throw new Exception("Couldn't add Component to ComponentPath " + getRelatedPath + " at Field " + getRelatedPath.Field);

                    field.Load();
                }
            }
            else
            {
                var getRelatedPath = new PathSplitter(path.ToFieldRepeatIndexTerminatingPath());
                field = GetPart(getRelatedPath);
                if (field == null)
                {
                    field = CreatePart(getRelatedPath, getRelatedPath.FieldRepeatIndex);
                    if (field == null)
                        throw new Exception("Couldn't add repeat field to fieldPath " + getRelatedPath + " at index " + getRelatedPath.FieldRepeatIndex);
                    field.Load();
                }
            }

            // A field with no child parts still counts as one component, its own text. For
            // example, two existing components and component 5 wanted give 5 - 2 = 3 '^' appended.
            var count = field.ChildParts.Count;
            if (count == 0)
                count = 1;
            var toInsert = "".PadRight(int.Parse(path.Component) - count, Convert.ToChar(Message.ComponentSeperator));
            field.SetTextQuietly(field.Text + toInsert);
            field.Reload();
            
            return GetPart(path);

        }
        else if (path.PathTerminationPoint == PathTypes.SubComponent)
        {
            // Subcomponents need their component, which is looked up or created first.
            var getRelatedPath = new PathSplitter(path.ToComponentTerminatingPath());
            var component = GetPart(getRelatedPath);
            if (component == null)
            {
                component = CreatePart(getRelatedPath, getRelatedPath.Component);
                component.Load();
            }
            // When the lookup yields a Field rather than a Component, a '^' is appended to its
            // text before padding.
            if (component is Field)
                component.SetTextQuietly(component.Text + "^");

            var count = component.ChildParts.Count;
            if (count == 0)
                count = 1;
            // Pads with the subcomponent separator the same way as components: for example, one
            // part and subcomponent 3 wanted gives two '&'.
            var toInsert = "".PadRight(int.Parse(path.SubComponent) - count, Convert.ToChar(Message.SubComponentSeperator)); 
            component.SetTextQuietly(component.Text + toInsert);
            component.Reload();

            return GetPart(path);
        }
        else if (path.PathTerminationPoint == PathTypes.Field)
        {
            // Fields need their segment, which is looked up or created first.
            var getRelatedPath = new PathSplitter(path.ToSegmentIndexTerminatingPath(), true);
            var segment = GetPart(getRelatedPath);
            if (segment == null)
            {
                segment = CreatePart(getRelatedPath, getRelatedPath.Segment);

                segment.Load();
            }
            // Pads from the last existing field's Index. For example, a last field with Index 3
            // and field 6 wanted gives 6 - (3 + 1) = 2 separators. The segment must already have
            // at least one child part.
            var toInsert = "".PadRight(int.Parse(path.Field) - (segment.ChildParts[segment.ChildParts.Count - 1].Index + 1), Convert.ToChar(Message.FieldSeperator));
            segment.SetTextQuietly(segment.Text + toInsert);
            segment.Reload();

            return GetPart(path);
        }

        return null;
    }

    /// <summary>
    /// Reading the id triggers the lazy load, so pointer-backed messages are parsed before they are
    /// compared or identified.
    /// </summary>
    public int InternalID
    {
        get
        {
            LoadMessageFromPointer();
            return internalID;
        }
        set
        {
            internalID = value;
        }
    }
    private int internalID = 0;

    public bool IsValid
    {
        get
        {
            return isValidProperty;
        }
        set
        {
            isValidProperty = value;
            RaisePropertyChanged("IsValid");
        }
    }

    public override string GetDescriptionName()
    {
        return "";
    }

    public void SetCurrentLocation(int location, int lineNumber)
    {
        if (!IsLoaded)
            Load();

        int blankLines = 0;
        var segmentTexts = SplitMessageIntoSegment(Text);
        for (int i = 0; i < lineNumber; i++)
        {
            if (string.IsNullOrWhiteSpace(segmentTexts[i]))
            {
                blankLines++;
                if (i == lineNumber - 1)
                {
                    //this is the last line, but it's blank
                    CursorLocation = location;
                    CurrentChildPart = null;
                    UpdateDescriptionManager();
                    return;
                }
            }
        }
        lineNumber = lineNumber - blankLines;
        CursorLocation = location;
        // An out-of-range line leaves the current child unchanged, but the description manager is
        // still updated and the change still raised.
        if (ChildParts != null && ChildParts.Count > 0 && lineNumber - 1 < ChildParts.Count)
        {
            var child = ((Segment)ChildParts[lineNumber - 1]);
            // The location is made relative to the segment's first non-space character before
            // being passed down.
            location = location - child.FirstNonSpaceCharacter;
            child.SetCurrentLocation(location);
            if (!ReferenceEquals(CurrentChildPart, child))
                CurrentChildPart = child;
        }
        UpdateDescriptionManager();
        RaiseCurrentPartChanged();
    }

    public bool PopulatingDataTableForField
    {
        get;
        set;
    }

    public override void SetAsCurrentItem()
    {
        UpdateDescriptionManager();
    }

    /// <summary>
    /// Refreshes the description manager with this message's current part and then notifies
    /// DescriptionManagerUpdated listeners.
    /// </summary>
    public void UpdateDescriptionManager()
    {
        this.Message.DescriptionManager.UpdateCurrent(this.Message);
        if (DescriptionManagerUpdated != null)
            DescriptionManagerUpdated(this, null);
    }

    /// <summary>
    /// Rebuilds text from the parsed segments, with a separator after every segment including the
    /// last, so lines skipped by GetSegments do not appear. Returns "Empty Message" before anything
    /// has been parsed.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        if (Segments == null)
            return "Empty Message";
        foreach (var item in Segments)
        {
            sb.Append(item.Value.ToString());
            sb.Append(ActualSegmentSeperator);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Finds the first line that, once trimmed, starts with "MSH" in any case. The character after
    /// the name becomes the field separator. Field 1 of the split is passed to SetSeperators, field
    /// 8 becomes MessageType and field 11 the HL7Version. Returns the untrimmed MSH line, or ""
    /// when there is none.
    /// </summary>
    public string GetMessageHeader(string message)
    {
        foreach (var item in message.Split(("\r\n").ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
        {

            var trimmedItem = item.Trim();
            if (trimmedItem.ToUpper().StartsWith("MSH", StringComparison.Ordinal))
            {
                if (trimmedItem.Length > 3)
                    fieldSeperator = trimmedItem.Substring(3, 1);
                Segment segment = new Segment(item, this, "MSH", 0, 0, 0, null);
                var children = segment.SplitSegmentIntoFields(item);
                if (children.Length > 1)
                {
                    SetSeperators(children[1]);
                }
                if (children.Length > 8)
                    MessageType = children[8];

                // A new description manager is created, and the change raised, only when the
                // version differs from the current one.
                if (children.Length > 11 && HL7Version != children[11])
                {
                    HL7Version = children[11];
                    CreateNewDescriptionManager(HL7Version);
                    RaiseDescriptionManagerChanged();
                }

                // Ensures a manager exists even when MSH has no version field, so GetSegments can
                // look up segment descriptions.
                if (DescriptionManager == null)
                    CreateNewDescriptionManager("2.5.1");

                return item;
            }
        }
        if (DescriptionManager == null)
            CreateNewDescriptionManager("2.5.1");
        return "";
    }

    /// <summary>
    /// Unhooks the old manager first so it stops forwarding events to this message; only shown
    /// messages subscribe to the new one.
    /// </summary>
    void CreateNewDescriptionManager(string version)
    {
        if (DescriptionManager != null)
            DescriptionManager.DataTableUpdated -= DescriptionManager_DataTableUpdated;
        DescriptionManager = DravaZo.HL7Descriptions.DescriptionManager.GetDescriptionManager(version);
        if (IsShown)
        {
            DescriptionManager.DataTableUpdated += DescriptionManager_DataTableUpdated;
        }
    }

    private void DescriptionManager_DataTableUpdated(object sender, EventArgs e)
    {
        if (DataTableUpdated != null)
            DataTableUpdated(sender, e);
    }

    public event HL7Descriptions.DataTableUpdatedEventHandler DataTableUpdated;

    public string[] SplitMessageIntoSegment(string text)
    {
        return Split(text, SegmentSeperator);
    }
    public string[] SplitMessageIntoSegment(Message message)
    {
        return SplitMessageIntoSegment(message.Text);
    }

    public Dictionary<string, Segment> GetSegments(Message message)
    {
        return GetSegments(message.Text);
    }
    /// <summary>
    /// Builds the segment dictionary from text lines. Lines of two or fewer characters are skipped
    /// and do not advance the offset. Each kept line starts at the running offset plus its leading
    /// whitespace. For example, a 20-character MSH line followed by "PID|1" places PID at 21, using
    /// the one-character separator.
    /// </summary>
    public Dictionary<string, Segment> GetSegments(string text)
    {
        var segments = new Dictionary<string, Segment>();

        int groupIndex = 0;
        int segmentsThatAreNotBlank = 0;
        foreach (var item in StringExtensions.SplitLines(text))
        {
            if (item.Line.Length > 2)
            {
                segmentsThatAreNotBlank++;
                // Counts only lines longer than two characters. More than 10000 of them throws
                // unless the shared setting allows large files.
                if (segmentsThatAreNotBlank > 10000 && !SharedSettings.AllowHL7FilesWithMoreThan1000Lines)
                {
                    throw new Exception(
                        "The HL7 message has " +
                        segmentsThatAreNotBlank.ToString() +
                        " segments and we think that's a bit extreme.  We think you might have a faulty HL7 message, so this message is designed to help you find the problem.  If you are pasting multiple messages into the editor, use the paste button instead (It's on the tabs or Messages list). This will split up the messages. Otherwise, load it up in notepad++, turn on go to the menu View\\Show Symbol\\Show all characters, then make sure that you have a <cr> between each line.  If you're happy and just want this error to go away, then add a file called 'AllowHL7FilesWithMoreThan1000Lines.txt' into the directory 'C:\\ProgramData\\Landario\\SharedSettings' and set the text in the file to say 'true'.  This warning won't show after that."
                        );
                }

                var lastLength = item.Line.Length;
                var trimmedStart = item.Line.TrimStart();
                var startWhitespaceLength = item.Line.Length - trimmedStart.Length;
                var trimmedStart2 = trimmedStart.TrimEnd();
                if (!trimmedStart2.IsWhiteSpace() && trimmedStart2.Length > 2)
                {

                    //start with segment name
                    int segmentIndex = 1;
                    var segmentHeader = trimmedStart2.Slice(0, 3).ToString();
                    // Finds the first free key: "OBX", then "OBX[2]", "OBX[3]" and so on.
                    while (segments.ContainsKey(segmentIndex == 1 ? segmentHeader : segmentHeader + "[" + segmentIndex + "]"))
                    {
                        segmentIndex++;
                    }


                    if (segmentIndex > 1)
                        segmentHeader += "[" + segmentIndex + "]";

                    // Hidden messages re-initialise the existing Segment under the same key
                    // instead of replacing it, so references held elsewhere stay valid.
                    if (!IsShown && Segments != null && Segments.ContainsKey(segmentHeader))
                    {
                        //just update the old one, so that the references don't break
                        var segment = Segments[segmentHeader];
                        segment.IsLoaded = false;
                        segment.Initialize(trimmedStart2.ToString(), Message, segmentHeader, 0, groupIndex + startWhitespaceLength);
                        segments.Add(segmentHeader, segment);
                    }
                    else
                    {
                        // New segments get the description for their three-letter name from the
                        // current description manager.
                        var segment = new Segment(
                            trimmedStart2.ToString(),
                            Message,
                            segmentHeader,
                            groupIndex + startWhitespaceLength,
                            0,
                            startWhitespaceLength,
                            DescriptionManager.Segments.GetByName(trimmedStart2.Slice(0, 3).ToString())
                            );

                        segments.Add(segmentHeader, segment);
                    }

                }
                // Advances by the raw line length plus the separator length, including lines that
                // turned out to be whitespace only.
                groupIndex += lastLength + ActualSegmentSeperator.Length;
            }
        }
        return segments;
    }

    /// <summary>Returns the text of element(s) that match path-splitter, returning back all repeating values.</summary>
    public static List<string> GetValueWithoutIndexingIncludeRepeats(string text, PathSplitter path)
    {
        var repeatResults = new List<string>();
        GetValueWithoutIndexing(text, path, ref repeatResults);
        return repeatResults;
    }

    /// <summary>
    /// A null list makes the scan stop at and return the first match.
    /// </summary>
    public static string GetValueWithoutIndexing(string text, PathSplitter path)
    {
        List<string> repeats = null;
        return GetValueWithoutIndexing(text, path, ref repeats);
    }

    /// <summary>
    /// Scans raw text line by line using the fixed characters '|', '~', '^' and '&amp;', ignoring
    /// MSH-2. A segment is chosen when its occurrence count equals SegmentIndexInt or, in collect
    /// mode, whenever no segment index is given. Fields, components and subcomponents are then
    /// counted 1-based down to the path's termination point.
    /// </summary>
    public static string GetValueWithoutIndexing(string text, PathSplitter path, ref List<string> repeatResults)
    {
        int segmentGroupIndex = 0;
        var segmentCount = 0;
        var repeatCount = 1;
        var segmentName = path.Segment.AsSpan();
        if (path.PathTerminationPoint == PathTypes.None)
            return null;


        foreach (var item in StringExtensions.SplitLines(text))
        {
            segmentGroupIndex += 1;
            // Unlike GetSegments, this counts every line, blank ones included, toward the limit.
            if (segmentGroupIndex > 10000 && !SharedSettings.AllowHL7FilesWithMoreThan1000Lines)
            {
                throw new Exception(
                        "The HL7 message has " +
                        segmentGroupIndex.ToString() +
                        " segments and we think that's a bit extreme.  We think you might have a faulty HL7 message, so this message is designed to help you find the problem.  If you are pasting multiple messages into the editor, use the paste button instead (It's on the tabs or Messages list). This will split up the messages. Otherwise, load it up in notepad++, turn on go to the menu View\\Show Symbol\\Show all characters, then make sure that you have a <cr> between each line.  If you're happy and just want this error to go away, then add a file called 'AllowHL7FilesWithMoreThan1000Lines.txt' into the directory 'C:\\ProgramData\\Landario\\SharedSettings' and set the text in the file to say 'true'.  This warning won't show after that."
                        );
            }


            var lastLength = item.Line.Length;
            var trimmedStart = item.Line.TrimStart();

            var startWhitespaceLength = item.Line.Length - trimmedStart.Length;
            var trimmedStart2 = trimmedStart.TrimEnd();
            // Leading and trailing whitespace is ignored, and the first three characters must
            // start with the path's segment name.
            if (!trimmedStart2.IsWhiteSpace() && trimmedStart2.Length > 2 && trimmedStart2.Slice(0, 3).StartsWith(segmentName))
            {

                segmentCount++;
                if (segmentCount == path.SegmentIndexInt || (repeatResults != null && path.SegmentIndex == null))
                {
                    if (path.PathTerminationPoint == PathTypes.SegmentIndex ||
                        path.PathTerminationPoint == PathTypes.Segment ||
                        path.PathTerminationPoint == PathTypes.Hyphen)
                    {
                        if (repeatResults == null)
                            return trimmedStart2.ToString();
                        else repeatResults.Add(trimmedStart2.ToString());
                        continue;
                    }


                    int currentFieldIndex = -1;
                    // For these header segments the field count starts one higher. For example,
                    // "MSH|^~\&|A" gives "MSH" = 1, "^~\&" = 2 and "A" = 3, matching MSH-2 as the
                    // encoding characters. For "PID|1" the "1" is field 1.
                    if (trimmedStart2.StartsWith("MSH") || trimmedStart2.StartsWith("FHS") || trimmedStart2.StartsWith("BHS"))
                    {
                        currentFieldIndex = 0;
                    }
                    var fieldIndex = int.Parse(path.Field);
                    foreach (var fieldItem in StringExtensions.SplitWithReadonlySpan(trimmedStart2, '|'))
                    {
                        var valueTrimEnd = fieldItem.Line;
                        currentFieldIndex++;
                        if (currentFieldIndex == fieldIndex)
                        {
                            if (path.PathTerminationPoint == PathTypes.Field)
                            {
                                if (repeatResults == null)
                                    return valueTrimEnd.ToString();
                                else repeatResults.Add(valueTrimEnd.ToString());
                                break;
                            }
                            // When a particular repeat is needed, the field is split on '~'. If
                            // that repeat is missing, the scan returns null in single mode or
                            // moves on in collect mode.
                            if (repeatCount != path.FieldRepeatIndexInt
                                || (repeatResults != null && path.FieldRepeatIndex == null))
                            {
                                var repeatFound = false;
                                foreach (var repeatSplit in StringExtensions.SplitWithReadonlySpan(valueTrimEnd, '~'))
                                {
                                    if (repeatCount == path.FieldRepeatIndexInt)
                                    {
                                        valueTrimEnd = repeatSplit.Line;
                                        repeatFound = true;
                                        break;
                                    }
                                    repeatCount++;

                                }
                                if (!repeatFound)
                                {
                                    if (repeatResults != null)
                                        continue;
                                    else
                                        return null;
                                }
                            }
                            if (path.PathTerminationPoint == PathTypes.FieldRepeatIndex ||
                                path.PathTerminationPoint == PathTypes.Dot)
                            {
                                if (repeatResults == null)
                                    return valueTrimEnd.ToString();
                                else repeatResults.Add(valueTrimEnd.ToString());
                                break;
                            }


                            var componentIndex = 0;
                            var actualComponent = int.Parse(path.Component);
                            foreach (var componentItem in StringExtensions.SplitWithReadonlySpan(valueTrimEnd, '^'))
                            {
                                componentIndex++;

                                if (componentIndex == actualComponent)
                                {
                                    if (path.PathTerminationPoint == PathTypes.Component)
                                    {
                                        if (repeatResults == null)
                                            return componentItem.Line.ToString();
                                        else repeatResults.Add(componentItem.Line.ToString());
                                        break;
                                    }

                                    var subComponentIndex = 0;
                                    var actualSubComponent = int.Parse(path.SubComponent);
                                    foreach (var subItem in StringExtensions.SplitWithReadonlySpan(componentItem.Line, '&'))
                                    {

                                        subComponentIndex++;
                                        if (subComponentIndex == actualSubComponent)
                                        {
                                            if (repeatResults == null)
                                                return subItem.Line.ToString();
                                            else repeatResults.Add(subItem.Line.ToString());
                                            break;
                                        }


                                    }
                                }
                            }
                        }
                    }
                }
            }

        }
        // Collect mode always returns at least one entry, so a miss reads as a single null.
        if (repeatResults != null && repeatResults.Count == 0)
            repeatResults.Add(null);

        return null;
    }

    /// <summary>
    /// Encoding characters from the last SetSeperators call.
    /// </summary>
    public char[] Seperators { get; set; }

    public string SegmentSeperator => segmentSeperator;

    public string FieldSeperator => fieldSeperator;

    public string ComponentSeperator => componentSeperator;

    public string SubComponentSeperator => subComponentSeperator;

    public string FieldRepeatSeperator => fieldRepeatSeperator;

    public string EscapeCharacterSeperator => escapeCharacterSeperator;

    /// <summary>
    /// Maps encoding characters by position: 0 component, 1 repeat, 2 escape, 3 subcomponent. For
    /// example, "^~\&amp;" gives '^', '~', '\', '&amp;'. A shorter string leaves the later
    /// separators as they were.
    /// </summary>
    public void SetSeperators(string seperatorText)
    {
        SeperatorText = seperatorText;

        var newSeperators = seperatorText.ToCharArray();
        Seperators = newSeperators;
        if (Seperators == null)
        {
            //Set to the default
            fieldSeperator = "|";
            segmentSeperator = "\r\n|\r|\n";
            componentSeperator = "^";
            subComponentSeperator = "&";
            fieldRepeatSeperator = "~";
            escapeCharacterSeperator = @"\";
        }

        if (newSeperators.Length != 0)
        {
            componentSeperator = newSeperators[0].ToString();
            if (newSeperators.Length > 1)
            {
                fieldRepeatSeperator = newSeperators[1].ToString();
                if (newSeperators.Length > 2)
                {
                    escapeCharacterSeperator = newSeperators[2].ToString();
                    if (newSeperators.Length > 3)
                    {
                        subComponentSeperator = newSeperators[3].ToString();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns "" rather than null when the path has no part.
    /// </summary>
    public string GetPartText(PathSplitter path)
    {
        var item = GetPart(path);
        if (item != null)
            return item.Text;
        return "";
    }
    /// <summary>
    /// Results follow the order of the input paths, with "" for each missing part.
    /// </summary>
    public object[] GetPartsText(List<PathSplitter> paths)
    {
        var results = new List<string>();
        foreach (var item in paths)
        {
            results.Add(GetPartText(item));
        }
        return results.ToArray();
    }

    /// <summary>
    /// Trims and then escapes XML-special characters with SecurityElement.Escape, so the value is
    /// ready to embed in markup.
    /// </summary>
    public string GetPartNiceText(string segment, int field)
    {
        var path = new PathSplitter(segment, field);
        return System.Security.SecurityElement.Escape(GetPartText(path).Trim());
    }
    public string GetPartNiceText(string segment, int field, int component)
    {
        var path = new PathSplitter(segment, field, component);
        return System.Security.SecurityElement.Escape(GetPartText(path).Trim());
    }

    public string GetPartNiceText(PathSplitter path)
    {
        return System.Security.SecurityElement.Escape(GetPartText(path).Trim());
    }

    /// <summary>
    /// Loads first so Segments is populated. Segment-level paths return the segment itself, which
    /// may be null, while deeper paths are delegated to that segment. An empty segment name gives
    /// null.
    /// </summary>
    public override BasePart GetPart(PathSplitter path)
    {
        Load();
        if (!string.IsNullOrEmpty(path.Segment))
        {
            var child = GetSegment(path);
            if (path.PathTerminationPoint == PathTypes.Segment ||
                path.PathTerminationPoint == PathTypes.SegmentIndex ||
                path.PathTerminationPoint == PathTypes.Hyphen)
                return child;
            else if (child != null)
            {
                var item = child.GetPart(path);
                if (item != null)
                    return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Without a segment index, every segment whose Header matches contributes its part. A field
    /// named without a repeat index also adds its related repeats when it has siblings. With an
    /// index, only the single GetPart result (possibly null) is used.
    /// </summary>
    public List<BasePart> GetParts(PathSplitter path)
    {
        BasePart first = GetPart(path);
        var results = new List<BasePart>();
        if (path.SegmentIndex == null)
        {
            foreach (Segment item in Segments.Values.Where(x => x.Header.Equals(path.Segment, StringComparison.Ordinal)))
            {
                first = item.GetPart(path);
                if (first != null)
                {
                    results.Add(first);
                    if (first is Field field && string.IsNullOrEmpty(path.FieldRepeatIndex) && field.HasSiblings())
                    {
                        results.AddRange(field.GetRelatedRepeatField());
                    }
                }
            }

        }
        else
        {
            {
                results.Add(first);

                if (first is Field field && string.IsNullOrEmpty(path.FieldRepeatIndex) && field.HasSiblings())
                {
                    results.AddRange(field.GetRelatedRepeatField());
                }
            }
        }
        return results;
    }

    /// <summary>
    /// "[0]", "[1]" and a null index all map to the bare name, since appending null adds nothing.
    /// "OBX" with "[3]" becomes "OBX[3]".
    /// </summary>
    public BasePart GetSegment(PathSplitter path)
    {
        var segmentName = path.SegmentIndex == "[0]" || path.SegmentIndex == "[1]" ? path.Segment : path.Segment + path.SegmentIndex;
        if (Segments.ContainsKey(segmentName))
            return Segments[segmentName];
        return null;
    }

    /// <summary>
    /// Selects the segment as the current child and lets it select the deeper part. Its start
    /// offset is then made absolute by adding the segment's first-character location, or the whole
    /// segment's range is returned when the child gives no position.
    /// </summary>
    public override PositionInTheDocument SetCurrentPath(PathSplitter path)
    {
        Load();

        if (!string.IsNullOrEmpty(path.Segment))
        {
            //find the next segment with that name based on index
            var segment = GetSegment(path);
            if (segment != null)
            {
                if (!segment.Equals(CurrentChildPart))
                    CurrentChildPart = segment;
                if(CurrentChildPart !=null)
                {
                    var result = CurrentChildPart.SetCurrentPath(path);
                    if (result != null)
                    {
                        result.Start = result.Start + CurrentSegment.LocationOfFirstCharacter;
                        return result;
                    }
                    else
                        return new PositionInTheDocument(CurrentSegment.LocationOfFirstCharacter, CurrentSegment.Text.Length);
                }
            }
        }
        return null;
    }


    /// <summary>
    /// Each level is checked through the Message property's current-part chain before going deeper,
    /// so no step dereferences null.
    /// </summary>
    public bool HasCurrentSubComponent => Message.CurrentSegment != null
       && Message.CurrentSegment.CurrentField != null
       && Message.CurrentSegment.CurrentField.CurrentComponent != null
       && Message.CurrentSegment.CurrentField.CurrentComponent.CurrentSubComponent != null;
    public bool HasCurrentComponent => Message.CurrentSegment != null
            && Message.CurrentSegment.CurrentField != null
            && Message.CurrentSegment.CurrentField.CurrentComponent != null;
    public bool HasCurrentField => Message.CurrentSegment != null
            && Message.CurrentSegment.CurrentField != null;
    public bool HasCurrentSegment => Message.CurrentSegment != null;



    public Field CurrentField
    {
        get
        {
            if (HasCurrentField)
                return CurrentSegment.CurrentField;
            return null;
        }
    }

    public Component CurrentComponent
    {
        get
        {
            if (HasCurrentComponent)
                return CurrentSegment.CurrentField.CurrentComponent;
            return null;
        }
    }
    public SubComponent CurrentSubComponent
    {
        get
        {
            if (HasCurrentSubComponent)
                return CurrentSegment.CurrentField.CurrentComponent.CurrentSubComponent;
            return null;
        }
    }

    /// <summary>
    /// Returns the deepest selected part, from subcomponent down to segment, or null.
    /// </summary>
    public BasePart CurrentPart
    {
        get
        {
            if (HasCurrentSubComponent)
                return CurrentSubComponent;
            if (HasCurrentComponent)
                return CurrentComponent;
            if (HasCurrentField)
                return CurrentField;
            if (HasCurrentSegment)
                return CurrentSegment;
            return null;
        }
    }

    public PartTypes GetCurrentPartType()
    {
        if (HasCurrentSubComponent)
            return PartTypes.SubComponent;
        if (HasCurrentComponent)
            return PartTypes.Component;
        if (HasCurrentField)
            return PartTypes.Field;
        if (HasCurrentSegment)
            return PartTypes.Segment;
        return PartTypes.unknown;
    }

    /// <summary>
    /// Static, so it is shared by every Message and holds whichever message's encoding characters
    /// were parsed last.
    /// </summary>
    public static string SeperatorText { get; set; }

    /// <summary>
    /// Listeners receive the changed part as sender and its previous text length in the event args.
    /// </summary>
    internal void RaiseTextUpdated(BasePart basePart, int oldLength)
    {
        if (TextUpdated != null)
            TextUpdated.Invoke(basePart, new TextUpdatedEventArgs { OldLength = oldLength });
    }

    public string Title
    {
        get
        {
            return titleProperty;
        }
        set
        {
            titleProperty = value;
            RaisePropertyChanged("Title");
        }
    }



    public DravaZo.HL7Descriptions.DescriptionManager DescriptionManager
    {
        get; set;
    }



    public string HL7Version
    {
        get
        {
            return hl7VersionProperty;
        }
        set
        {
            hl7VersionProperty = value;
            RaisePropertyChanged("HL7Version");
        }
    }

    public List<ValidationResult> ValidationResults { get; set; }
    /// <summary>
    /// Uses whatever ValidationResults holds at the time, which is unset for messages never
    /// reloaded as shown.
    /// </summary>
    public void UpdateMessageStory()
    {
        var storyBuilder = new StoryBuilder(DescriptionManager, ValidationResults);
        MessageStory = storyBuilder.BuildStory(Segments.Values.ToList());


    }
    public string MessageStory
    {
        get
        {
            return messageStoryProperty;
        }
        set
        {
            messageStoryProperty = value;
            RaisePropertyChanged("MessageStory");
        }
    }

    /// <summary>
    /// Builds a new collection on each read, skipping null children; it does not track later
    /// changes.
    /// </summary>
    public ObservableCollection<BasePart> AllSegments
    {
        get
        {
            var list = new ObservableCollection<BasePart>();
            if (ChildParts != null)
            {
                foreach (var child in ChildParts)
                {
                    if (child != null)
                        list.Add(child);
                }
            }


            return list;
        }
    }

    /// <summary>
    /// Equality is by InternalID and reading it triggers lazy loading. Messages that never had an
    /// id set both read 0 and compare equal.
    /// </summary>
    bool IEquatable<Message>.Equals(Message other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        return InternalID == other.InternalID;
    }

    /// <summary>
    /// Compares the other message's id to this one, giving descending order. For example, this = 5
    /// and other = 9 gives 9.CompareTo(5) = 1, so 5 sorts after 9. Throws for non-Message
    /// arguments.
    /// </summary>
    public int CompareTo(object obj)
    {
        return ((Message)obj).InternalID.CompareTo(InternalID);
    }


    /// <summary>
    /// Sorts ascending by InternalID, the opposite order to CompareTo.
    /// </summary>
    int IComparer.Compare(object a, object b)
    {
        Message c1 = (Message)a;
        Message c2 = (Message)b;
        if (c1.InternalID > c2.InternalID)
            return 1;
        if (c1.InternalID < c2.InternalID)
            return -1;
        else
            return 0;

    }

    public bool OnlyUpdateChangesMode { get; set; }

    public bool JustReceived
    {
        get
        {
            return justReceivedProperty;
        }
        set
        {
            justReceivedProperty = value;
            RaisePropertyChanged("JustReceived");
        }
    }

    public DateTime ReceivedDate { get; set; }

    /// <summary>
    /// An unset ReceivedDate (MinValue) falls back to the parsed MSH-7 date, or "No Date" when
    /// MSH-7 is empty. Otherwise only the time of receipt is shown.
    /// </summary>
    public string ReceivedDateString
    {
        get
        {
            if (ReceivedDate == DateTime.MinValue)
            {
                var dateTime = GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7));
                if (dateTime == "")
                    return "No Date";
                return Helpers.ParseISO8601StringToString(dateTime);
            }
            else
                return string.Format("{0:HH:mm:ss}", ReceivedDate);
        }
    }

    public string ReceivedDateTooltip
    {
        get
        {
            // Loads a pointer-backed message first so MSH-7 can be read.
            LoadMessageFromPointer();
            if (ReceivedDate == DateTime.MinValue)
            {
                if (GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)) == "")
                    return "Message Date (MSH-7)";
                return "Message Date (MSH-7), " + Helpers.GetTimeAgo(GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)));
            }

            return "Received time.  The Message date (MSH-7) is " + Helpers.ParseISO8601StringToString(GetPartNiceText(new PathSplitter(SegmentsEnum.MSH, 7)));
        }
    }
    /// <summary>
    /// Only unhooks the description manager's DataTableUpdated handler.
    /// </summary>
    public void Dispose()
    {
        if (DescriptionManager != null)
            DescriptionManager.DataTableUpdated -= DescriptionManager_DataTableUpdated;
    }

    /// <summary>
    /// Method to tidy up badly formed messages by splitting segments that were run together onto one line. 
    /// </summary>
    public static string FixMessageSeperators(Message message)
    {
        var sb = new StringBuilder();
        // Acts only when the whole text parsed as a single segment containing "MSH" and that
        // segment has more than 30 parts; otherwise it returns "". The text is rebuilt with "\r"
        // cut in before each segment name found glued to the previous line.
        if (message.ChildParts != null && message.ChildParts.Count == 1 && message.Text.Contains("MSH"))
        {
            var lastNewLinePosition = 0;
            message.DescriptionManager.UpdateCurrent(message);
            ((Segment)(message.AllSegments[0])).Load();
            var segments = message.ChildParts[0].ChildParts;
            if (segments == null)
                return "";
            if (segments.Count > 30)
            {
                foreach (var segment in segments)
                {

                    var segText = segment.Text.TrimStart();
                    // A part of exactly " XXX" naming a valid segment other than MSH is a split
                    // point. For example, "|A| OBX|1" becomes "|A" + "\r" + "OBX|1": the copy
                    // stops before the '|' ahead of the space, and resumes at Start + 4 - 3, the
                    // 'O'.
                    if (segment.Text.Length == 4 && segment.Text.StartsWith(" ", StringComparison.Ordinal))
                    {
                        if (message.DescriptionManager.IsValidSegmentHeader(segText) &&
                            segText != "MSH"
                            )
                        {
                            sb.Append(message.Text.Substring(lastNewLinePosition, segment.PositionInTheDocument.Start - lastNewLinePosition - 1));
                            sb.Append("\r");
                            lastNewLinePosition = segment.PositionInTheDocument.Start + segment.PositionInTheDocument.Length - 3;
                        }
                    }
                    else if (segText.Length > 4 && segText.Substring(segText.Length - 4, 1) == " ")
                    {
                        segText = segText.Substring(segText.Length - 3, 3);
                        if (message.DescriptionManager.IsValidSegmentHeader(segText))
                        {
                            var evenLeftTrimMore = segment.Text.Length - 3;
                            sb.Append(message.Text.Substring(lastNewLinePosition, segment.PositionInTheDocument.Start - lastNewLinePosition + evenLeftTrimMore - 1));

                            sb.Append("\r");
                            lastNewLinePosition = segment.PositionInTheDocument.Start + evenLeftTrimMore;

                        }

                    }
                }
                // Fallback when no spaced names were found: any part whose last three characters
                // name a segment valid for the current message type, other than MSH, is split just
                // before those three characters, for example "fooOBX" becomes "foo\rOBX".
                if (lastNewLinePosition == 0)
                {
                    foreach (var item in segments)
                    {
                        var itemText = item.Text.TrimStart();
                        if (itemText.Length > 2)
                        {
                            itemText = itemText.Substring(itemText.Length - 3, 3);
                            if (itemText != "MSH" &&
                                message.DescriptionManager.IsValidSegmentHeaderForCurrentMessageType(itemText)
                                )
                            {
                                var evenLeftTrimMore = item.Text.Length - 3;
                                sb.Append(message.Text.Substring(lastNewLinePosition, item.PositionInTheDocument.Start - lastNewLinePosition + evenLeftTrimMore));
                                sb.Append("\r");
                                lastNewLinePosition = item.PositionInTheDocument.Start + evenLeftTrimMore;
                            }
                        }

                    }

                }
                // The remainder after the last cut is appended with leading whitespace removed. If
                // no cut was made the result stays "".
                if (lastNewLinePosition > 0)
                {
                    //Add the rest on
                    sb.Append(message.Text.Substring(lastNewLinePosition).TrimStart());
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Nesting counter for BeginUpdate/EndUpdate; Reload does nothing while it is above zero.
    /// </summary>
    public int BeginUpdateCount { get; private set; }

    public void BeginUpdate()
    {
        this.BeginUpdateCount++;
    }

    /// <summary>
    /// Each call that brings the count below one clamps it to zero and reloads, so an unmatched
    /// EndUpdate still triggers a Reload.
    /// </summary>
    public void EndUpdate()
    {
        this.BeginUpdateCount--;
        if (this.BeginUpdateCount < 1)
        {
            this.BeginUpdateCount = 0;
            this.Reload();
        }
    }

    /// <summary>
    /// Serialises the validation outcome for the named profile to a JSON string with
    /// Newtonsoft.Json.
    /// </summary>
    public string ValidateWithHighlighters(string profileName)
    {
        return Helpers.SerializeNewtonSoftJSONToString(ValidationManager.Instance.GetValidationOutcome(this, profileName));


    }
    /// <summary>
    /// Computes the same outcome as ValidateWithHighlighters but returns only its IsValid flag.
    /// </summary>
    public bool ValidatesWithHighlighters(string profileName)
    {
        return ValidationManager.Instance.GetValidationOutcome(this, profileName).IsValid;

    }

}
