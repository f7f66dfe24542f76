/*
 * Base of the nodes in a parsed message tree: a Message at the root, then segments, fields,
 * components and subcomponents. Initialize links each node to its parent and root Message, and
 * sets its absolute position and dotted location code. Children are built lazily: Load calls
 * Reload once, which runs the subclass's LoadChildParts. Setting Text rebuilds each ancestor's
 * text from its children, recomputes every position from the root, and raises change events.
 * Segment-level notifications are routed to the Message and debounced by a 200 ms timer.
 * SetCurrentLocation maps a character offset to the child under it by summing child text lengths.
 */
using DravaZo.HL7Descriptions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;

namespace DravaZo
{
    public abstract class BasePart : INotifyPropertyChanged
    {
        /// <summary>
        /// Child definitions taken from xPart, looked up by child position through
        /// GetDefinitionByIndex. Stays null when no definition was given.
        /// </summary>
        protected List<XBasePart> XDefinitions;
        protected abstract void LoadChildParts();
        public abstract string GetCurrentPath();
        public abstract string GetDescriptionName();
        public abstract PositionInTheDocument SetCurrentPath(PathSplitter path);
        public abstract BasePart GetPart(PathSplitter path);

        protected BasePart() { }

        public BasePart(string text, BasePart parent, string locationCode, int index, int locationOfFirstCharacter, XBasePart xPart = null)
        {
            // Initialize already stores the adjusted start in LocationOfFirstCharacter, so the
            // value assigned here is not needed afterwards.
            locationOfFirstCharacter = Initialize(text, parent, locationCode, index, locationOfFirstCharacter, xPart);
        }

        /// <summary>
        /// Sets Message, PositionInTheDocument and FullLocationCode in one of three ways, depending
        /// on the parent, then copies the shared fields. Returns the start offset, which may have
        /// been adjusted.
        /// </summary>
        public int Initialize(string text, BasePart parent, string locationCode, int index, int locationOfFirstCharacter, XBasePart xPart = null)
        {
            // A direct child of the Message takes the given offset as its absolute position, and
            // its own code as its full code.
            if(parent is Message)
            {
                Message = (Message)parent;
                PositionInTheDocument = new PositionInTheDocument(locationOfFirstCharacter, text.Length);
                FullLocationCode = locationCode;
            }
            else if(parent == null)
            {
                // With no parent, the part itself must be a Message; otherwise the cast throws
                // InvalidCastException.
                Message = (Message)this;
                FullLocationCode = locationCode;
            }
            else
            {
                Message = parent.Message;
                if(parent.PositionInTheDocument != null)
                {

                    // Under a Segment, offset 2 becomes 3. For example, a segment starting at 100
                    // puts such a child at 103, not 102.
                    if (locationOfFirstCharacter == 2 && parent is Segment) { locationOfFirstCharacter = 3; }
                    // The absolute start is the parent's absolute start plus the child's offset
                    // within the parent's text.
                    PositionInTheDocument = new PositionInTheDocument(locationOfFirstCharacter + parent.PositionInTheDocument.Start, text.Length);
                }
                else
                {
                    PositionInTheDocument = new PositionInTheDocument(locationOfFirstCharacter, text.Length);

                }
                if (parent is Segment)
                {
                    // Children of a segment join with "-" and deeper parts with ".". For example,
                    // segment "MSH", then field "9", then component "1" gives "MSH-9.1". An empty
                    // code under a segment inherits the segment's code.
                    if (string.IsNullOrEmpty(locationCode))
                    {
                        FullLocationCode = parent.FullLocationCode;
                    }
                    else
                    {
                        FullLocationCode = parent.FullLocationCode + "-" + locationCode;
                    }
                }
                else{
                    FullLocationCode = parent.FullLocationCode + "." + locationCode;
                }
            }


            LocationOfFirstCharacter = locationOfFirstCharacter;
            Index = index;
            this.text = text;
            LocationCode = locationCode;
            Parent = parent;
            // Only a definition sets Description and XDefinitions. Without one, both keep their
            // previous values.
            if(xPart != null)
            {
                Description = xPart.Description;
                XDefinitions = xPart.GetChildParts();
            }
            XPart = xPart;
            return locationOfFirstCharacter;

        }

        /// <summary>
        /// Called from RecalculatePositionInTheDocument with the part itself as parent. A Message
        /// takes the whole-document position as given. Any other part remaps positions 4 and 5 to 3
        /// and 4 before storing them.
        /// </summary>
        public void UpdatePositionInDocument(BasePart parent, int locationOfFirstCharacterInLine, int positionInWholeDocument)
        {
            if (parent is Message)
            {
                PositionInTheDocument = new PositionInTheDocument(positionInWholeDocument, text.Length);
            }
            else if(parent != null)
            {
                // Whole-document position 4 becomes 3, and 5 becomes 4; the in-line offset is
                // forced to the same value.
                if(positionInWholeDocument == 4)
                {
                    positionInWholeDocument = 3;
                    locationOfFirstCharacterInLine = 3;
                }
                else if (positionInWholeDocument == 5)
                {
                    positionInWholeDocument = 4;
                    locationOfFirstCharacterInLine = 4;
                }
                PositionInTheDocument = new PositionInTheDocument(positionInWholeDocument, text.Length);
            }
            LocationOfFirstCharacter = locationOfFirstCharacterInLine;
        }

        /// <summary>
        /// Rebuilds the children unconditionally. Load does this only when the part has not been
        /// loaded yet.
        /// </summary>
        public virtual void Reload()
        {
            LoadChildParts();
            IsLoaded = true;

        }

        public void Load()
        {
            if (!IsLoaded)
            {
                Reload();
            }
        }

        /// <summary>
        /// Returns null when there are no definitions or the index is out of range. Children beyond
        /// the definition list therefore get no XPart.
        /// </summary>
        protected XBasePart GetDefinitionByIndex(int index)
        {
            if (XDefinitions != null)
            {
                if(index >= 0)
                {
                    if (XDefinitions.Count > index)
                    {
                        return XDefinitions[index];
                    }
                }

            }
            
            return null;
        }

        private List<BasePart> childParts;

        public List<BasePart> ChildParts
        {
            get { return childParts; }
            // In normal mode the list is replaced. In OnlyUpdateChangesMode with equal counts, the
            // existing child objects are patched in place, so references held elsewhere, such as
            // CurrentChildPart, stay valid. A child whose text differs gets the new text and
            // rebuilds its own children.
            protected set
            {
                if (Message.OnlyUpdateChangesMode == false)
                {
                    childParts = value;
                    OnChildPartsChanged();
                }
                else
                {
                    if (childParts != null && value != null)
                    {
                        if (childParts.Count == value.Count)
                        {
                            for (int i = 0; i < childParts.Count; i++)
                            {
                                childParts[i].XPart = value[i].XPart;
                                childParts[i].LocationCode = value[i].LocationCode;
                                childParts[i].PositionInTheDocument = value[i].PositionInTheDocument;

                                if (childParts[i].Text != value[i].Text)
                                {
                                    childParts[i].SetText(value[i].Text);
                                    childParts[i].Reload();
                                }
                            }
                            OnChildPartsChanged();
                        }
                        else
                        {
                            childParts = value;
                            // A changed child count also notifies the Message that the current
                            // segment may have changed.
                            Message.RaiseCurrentSegmentChanged();
                            OnChildPartsChanged();
                        }
                    }
                    else
                    {
                        // Here the notification fires before the assignment, so handlers still see
                        // the old list.
                        OnChildPartsChanged();
                        childParts = value;
                    }




                }

            }
        }

        /// <summary>
        /// Clears the children directly through the field, which skips the setter's notifications.
        /// The next Load rebuilds them.
        /// </summary>
        public static void Unload(BasePart basepart)
        {
            basepart.childParts = new List<BasePart>();
            basepart.IsLoaded = false;
        }

        public void RaiseCurrentPartChanged()
        {
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("CurrentPart")); }
        }

        public void RaiseDescriptionManagerChanged()
        {
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("DescriptionManager")); }
        }

        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(propertyName)); }
        }

        protected virtual void OnChildPartsChanged() { }

        /// <summary>
        /// On a Message, the first call starts a 200 ms timer and further calls are dropped until
        /// it fires. A burst of calls then yields one "CurrentSegment" event, raised on a
        /// thread-pool thread by System.Timers.Timer. Other parts forward a "CurrentPart" event to
        /// their Message instead.
        /// </summary>
        protected void RaiseCurrentSegmentChanged()
        {
            if (this is Message)
            {
                if (istimerrunning)
                {
                    return;
                }
                else
                {
                    istimerrunning = true;
                    System.Timers.Timer myTimer = new System.Timers.Timer(200);

                    myTimer.AutoReset = true;
                    myTimer.Elapsed += (a, b) =>
                    {
                        if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("CurrentSegment")); }
                        // AutoReset is true, but stopping the timer inside the handler lets it
                        // fire once, and clearing the flag re-arms the debounce.
                        myTimer.Stop();
                        istimerrunning = false;
                    };
                    myTimer.Start();
                }

            }
            else
            {
                Message.RaiseCurrentPartChanged();
            }

        }

        /// <summary>
        /// Same debounce as RaiseCurrentSegmentChanged, for "AllSegments", with its own flag, so
        /// the two events never suppress each other.
        /// </summary>
        protected void RaiseAllSegmentsChanged()
        {
            if (this is Message)
            {
                if (istimer1running)
                {
                    return;
                }
                else
                {
                    istimer1running = true;
                    System.Timers.Timer myTimer = new System.Timers.Timer(200);

                    myTimer.AutoReset = true;
                    myTimer.Elapsed += (a, b) =>
                    {
                        if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("AllSegments")); }
                        myTimer.Stop();
                        istimer1running = false;
                    };
                    myTimer.Start();
                }

            }
            else
            {
                Message.RaiseAllSegmentsChanged();
            }

        }



        public virtual event PropertyChangedEventHandler PropertyChanged;

        public bool IsLoaded { get; set; }
        public string Description { get; set; }
        public XBasePart XPart {get;set;}
        private bool istimerrunning;
        private bool istimer1running;
        private string text;
        public string Text {
            get
            {
                return text;
            }
            // Order matters: the new text is stored, ancestor texts are rebuilt from their
            // children, then all positions are recomputed from the root. Listeners get the old
            // length so they can compute the size change. Setting the same value does nothing.
            set
            {
                if (Text != value)
                {
                    int oldlength = text.Length;
                    text = value;
                    RebuildParentTextQuietly();
                    RecalculatePositionInTheDocument();
                    Message.RaiseTextUpdated(this, oldlength);

                    // MSH-9.2's adjusted data table is ordered by the value of MSH-9.1. A change
                    // here asks MSH-9.2, found through the parent, to refresh that property.
                    if (this.FullLocationCode == "MSH-9.1")
                    {
                        if (this.PropertyChanged != null && this.Parent != null)
                        {
                            var pp = (this.Parent.GetPart(new PathSplitter (SegmentsEnum.MSH, 9, 2)));
                            if (pp != null)
                            {
                                pp.PropertyChanged?.Invoke(pp, new PropertyChangedEventArgs("GetCurrentAdjustedDataTable"));
                            }

                        }

                    }
                    Message.UpdateMessageStory();
                }
            }
        }

        /// <summary>
        /// Walks up to the root. Each ancestor regenerates its text from its children through
        /// ToString, without raising events. For example, a component edit rebuilds the field's
        /// text, then the segment's, then the Message's. Nothing happens while
        /// Message.BeginUpdateCount is above zero.
        /// </summary>
        public virtual void RebuildParentTextQuietly()
        {
            if(Message.BeginUpdateCount > 0)
            {
                return;
            }
            if(Parent != null)
            {
                Parent.SetTextQuietly(Parent.ToString());
                Parent.RebuildParentTextQuietly();
            }
        }

        /// <summary>
        /// Stores the text without notifications; null is stored as an empty string.
        /// </summary>
        public virtual void SetTextQuietly(string text)
        {
            if (text == null)
            {
                this.text = "";
            }
            else
            {
                this.text = text;
            }

        }

        /// <summary>
        /// A change to any part can shift everything after it, so positions are always recomputed
        /// for the whole message from offset 0.
        /// </summary>
        public virtual void RecalculatePositionInTheDocument()
        {
            Message.RecalculatePositionInTheDocument(0, 0);
        }
        

        /// <summary>
        /// Recursively places the children: each child's start is the previous start plus that
        /// child's text length plus the separator length. The separator is 1, or the segment
        /// separator's length at Message level. For example, segments "MSH..." of length 3 and then
        /// another, with a 2-character separator, start at 0 and 5. Returns the part's own absolute
        /// start.
        /// </summary>
        public virtual int RecalculatePositionInTheDocument(int locationOfFirstCharacterInParentPart, int positionInWholeDocument)
        {
            UpdatePositionInDocument(this, locationOfFirstCharacterInParentPart, positionInWholeDocument);
            // Loading first makes sure the children exist before they are positioned.
            Load();
            if (ChildParts != null)
            {
                int serperatorSize = 1;
                if (this is Message)
                {
                    serperatorSize = Message.ActualSegmentSeperator.Length;
                }
                locationOfFirstCharacterInParentPart = 0;

                foreach (BasePart a in ChildParts)
                {
                    positionInWholeDocument = a.RecalculatePositionInTheDocument(locationOfFirstCharacterInParentPart, positionInWholeDocument);
                    locationOfFirstCharacterInParentPart = locationOfFirstCharacterInParentPart + a.text.Length + serperatorSize;
                    positionInWholeDocument = positionInWholeDocument + a.text.Length + serperatorSize;
                }
            }

            return PositionInTheDocument.Start;
        }

        /// <summary>
        /// Sets the text and raises "Text" only. Unlike the Text setter, this does not rebuild
        /// ancestors or recompute positions.
        /// </summary>
        protected void SetText(string text)
        {
            this.text = text;
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs("Text")); }
        }

        public BasePart Parent { get; private set; }
        public Message Message { get; private set; }

        public override string ToString()
        {
            return Text;
        }

        public string LocationCode { get; protected set; }

        public string FullLocationCode { get; protected set; }

        /// <summary>
        /// Gets the datatable id for the current part.
        /// </summary>
        public string DataTableId
        {
            get
            {
                // Without a definition there is no table. Components of MSH-9 use fixed table ids;
                // everything else uses the id from the definition.
                if (XPart == null) return null;
                if (this is Component)
                {
                    if (Parent is Field)
                    {
                        var field9 = (Field)Parent;
                        if (field9.LocationCode == "9")
                        {
                            switch (FullLocationCode)
                            {
                                case "MSH-9.1":
                                    return "HL70076";
                                case "MSH-9.2":
                                    return "HL70003";
                                case "MSH-9.3":
                                    return "HL70354";
                            }
                        }
                    }
                }

                return XPart.DataTableId;
            }
        }

        public string GetCurrentDataTableValue
        {
            get
            {
                // Falls back to the raw text when the description manager has no non-blank display
                // text for this part.
                string value = this.Message.DescriptionManager.GetDataTableDisplayText(this);
             
                if(string.IsNullOrWhiteSpace(value)){ 
                    return text; 
                }
                else
                {
                    return value;
                }
            }
        }

        public XDataTable GetCurrentDataTable
        {
            get
            {
                if (XPart != null)
                {
                    return Message.DescriptionManager.GetDataTable(DataTableId);
                }
                return null;
            }
        }

        public XDataTable GetCurrentAdjustedDataTable
        {
            get
            {
                // Sets Message.PopulatingDataTableForField before the table is read.
                Message.PopulatingDataTableForField = true;
                var dataTable = GetCurrentDataTable;
                if (dataTable != null)
                {
                    // For table HL70003, a new table lists first the items whose values are
                    // suitable for the current MSH-9.1, then all the others. Each group keeps the
                    // source order. If no item values are suitable, the unmodified table is
                    // returned.
                    if (this.DataTableId == "HL70003")
                    {
                        XDataTable newDataTable = new XDataTable();
                        var goodDataTableItems = XMessageType.GetSuitableMSH92(Message.GetPartText(new PathSplitter(SegmentsEnum.MSH, 9, 1)));
                        if (goodDataTableItems.Count > 0)
                        {
                            foreach (var a in dataTable.Items.Where(p => goodDataTableItems.Contains(p.Value.Value)))
                            {
                                newDataTable.Items.Add(a.Key, a.Value);
                            }

                            foreach (var a in dataTable.Items.Where(p => !goodDataTableItems.Contains(p.Value.Value)))
                            {
                                newDataTable.Items.Add(a.Key, a.Value);
                            }
                            return newDataTable;
                        }

                    }


                    return dataTable;
                }
                return null;
            }
        }

        public bool HasDataTable
        {
            get {
                return !string.IsNullOrEmpty(this.DataTableId);
            }
        }

        public bool IsDate
        {
            get
            {
                if(XPart == null || XPart.DataTypeName == null)
                {
                    return false;
                }
                // The data type name is compared case-insensitively; only TS and DT count as
                // dates.
                return ((XPart.DataTypeName.ToUpper() == "TS") || (XPart.DataTypeName.ToUpper() == "DT"));
            }
        }

        public int Index { get; set; }

        public int CursorLocation { get; protected set; }

        public int LocationOfFirstCharacter { get; set; }

        public PositionInTheDocument PositionInTheDocument { get; set; }

        private BasePart currentChildPart;
        public BasePart CurrentChildPart
        {
            get
            {
                return currentChildPart;
            }
            // Notifications go out only when there are subscribers. Besides "CurrentChildPart",
            // each part type raises its own level-specific name, and a Message also triggers the
            // debounced segment event.
            protected set
            {
                currentChildPart = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentChildPart"));
                    if (this is Message) { RaiseCurrentSegmentChanged(); }
                    if (this is Segment) { PropertyChanged(this, new PropertyChangedEventArgs("CurrentField")); }
                    if (this is Field) { PropertyChanged(this, new PropertyChangedEventArgs("CurrentComponent")); }
                    if (this is Component) { PropertyChanged(this, new PropertyChangedEventArgs("CurrentSubComponent")); }

                }
            }
        }

        /// <summary>
        /// Joins the ancestors' location codes with no separator. Subclasses such as Component
        /// override this to insert their own separator.
        /// </summary>
        public virtual string GetPath()
        {
            string parentText = "";
            if(Parent != null)
            {
                parentText = Parent.GetPath();
            }
            return  parentText + LocationCode;
        }

        /// <summary>
        /// Only the exact delimiter "\r\n|\r|\n" is used as a regex, which splits on any line
        /// ending. Any other delimiter splits on each of its characters, and null text on that path
        /// gives null.
        /// </summary>
        public string[] Split(string text, string delimiter)
        {
            string[] splitList = null;
            string originalString = delimiter;
            string pattern = "\r\n|\r|\n";
            if (pattern == originalString)
            {
                splitList = Regex.Split(text, delimiter);
            }
            else if (text != null)
            {
                splitList = text.Split(delimiter.ToCharArray());
                
            }
            return splitList;
        }

        /// <summary>
        /// Finds the child under a character offset. The loop sums each child's length plus one
        /// separator and picks the first child whose end lies past the offset. For example, with
        /// children "PID", "1" and "X": offset 2 selects "PID" (end 4), and offset 5 selects "1"
        /// (end 6) at relative offset 1. Children containing component or subcomponent separators
        /// are searched in turn at the relative offset.
        /// </summary>
        public virtual BasePart SetCurrentLocation(int location)
        {
            Load();
            CursorLocation = location;

            int nextLocation = 0;
            int prevLocation = 0;
            //ignore the last one

            for (int i = 0; i < ChildParts.Count - 1; i++ )
            {
                nextLocation += ChildParts[i].Text.Length + 1;
                // In an MSH segment, the segment name and the field separator field do not add a
                // separator character of their own, so the running end is one shorter.
                if(i == 0 && ChildParts[i].Text == "MSH")
                {
                    nextLocation = nextLocation - 1;
                }
                if (i == 1 && ChildParts[i].Text == Message.FieldSeperator)
                {
                    nextLocation = nextLocation - 1;
                }
                if (nextLocation > location)
                {
                    if(CurrentChildPart != ChildParts[i])
                    {
                        CurrentChildPart = ChildParts[i];
                    }
                    if ((CurrentChildPart.Text.Contains(Message.ComponentSeperator) || CurrentChildPart.Text.Contains(Message.SubComponentSeperator)))
                    {
                        // A third child equal to the separator text is not split further, even
                        // though it contains separator characters.
                        if (i != 2 || !(CurrentChildPart.Text == Message.SeperatorText))
                        {
                            CurrentChildPart.SetCurrentLocation(location - prevLocation);
                        }
                        
                    }
                    return CurrentChildPart;
                }

                prevLocation = nextLocation;
            }
            // Also covers an empty child list, where the loop never runs. An offset past all
            // earlier children selects the last child.
            if (ChildParts.Count < 1)
            {
                return null;
                
            }
            if(CurrentChildPart != ChildParts[ChildParts.Count - 1])
            {
                CurrentChildPart = ChildParts[ChildParts.Count - 1];
            }
            if ((CurrentChildPart.Text.Contains(Message.ComponentSeperator) || CurrentChildPart.Text.Contains(Message.SubComponentSeperator)))
            {
                CurrentChildPart.SetCurrentLocation(location - prevLocation);
            }
            return CurrentChildPart;
        }

        public bool HasSiblings()
        {
            // ChildParts of the parent must be loaded, or this throws.
            return Parent != null && Parent.ChildParts.Count > 1;
        }

        public virtual void SetAsCurrentItem()
        {
            if(this.Parent != null)
            {
                // Writes the parent's backing field directly, so selecting a path upward raises no
                // change events.
                this.Parent.currentChildPart = this;
                this.Parent.SetAsCurrentItem();
            }
        }
        private bool hasChildren;
        public bool HasChildren
        {
            get
            {
                return hasChildren;
            }
            set
            {
                hasChildren = value;
                if (PropertyChanged != null){ PropertyChanged(this, new PropertyChangedEventArgs("HasChildren")); }
            }
        }
    }
}
