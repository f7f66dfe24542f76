/*
 * Represents one HL7 segment as a BasePart whose children are Field objects parsed from its text.
 * GetFields splits the text on the message's field separator and then each piece on the repeat
 * separator. It numbers fields starting from the three-letter code, gives repeats location codes
 * such as 5[2], and records each field's character offset. MSH, FHS and BHS segments get the
 * separator itself inserted as field 1, and their encoding field is left unsplit. Lookups by
 * number or PathSplitter call Load, match those location codes and descend into Field for deeper
 * parts; ToString reassembles the segment text from the fields, and the cached header is refreshed
 * on Reload.
 */
using DravaZo.HL7Descriptions;
using DravaZo.Integrations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;

using System.Security;

namespace DravaZo
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(SegmentDebuggingProxy))]
    public class Segment : BasePart, IHL7Segment, IHL7Part
    {
        /// <summary>
        /// The debugger line shows the path, then the description shortened with a limit of max(27
        /// - path length, 12), then padding, then the raw text. The padded column narrows by about
        /// 0.9 characters per character of path and description. For path PID and a 10-character
        /// description, 60 - (int)(13 * 0.9) = 49 characters are kept for the padded part.
        /// </summary>
        string DebuggerDisplay
        {
            get
            {
                var s = GetPath();
                var b = "";
                var postfix = "                                                            ";
                if (XPart != null)
                    b = XPart.Description.TruncateString(Math.Max(27 - GetPath().Length, 12));

                return s + "(" + (b + ") " + postfix).Substring(0, 60 - (int)((s.Length + b.Length) * .9)) + "  " + Text;
            }

        }

        /// <summary>
        /// The base constructor takes index before documentLocation, so the two arguments are
        /// passed in swapped order.
        /// </summary>
        public Segment(string text, BasePart parent, string locationCode, int documentLocation, int index, int firstNonSpaceCharacter, XBasePart xPart)
            : base(text, parent, locationCode, index, documentLocation, xPart)
        {
            FirstNonSpaceCharacter = firstNonSpaceCharacter;

        }

        public override void Reload()
        {
            // The header is recomputed from the current Text first, so anything base.Reload
            // rebuilds sees the new segment code. GetFields branches on that code for MSH, FHS and
            // BHS.
            GetHeader();

            base.Reload();
        }

        protected override void LoadChildParts()
        {

            // Fields and ChildParts hold the same Field objects; ChildParts is a separate list
            // cast to BasePart.
            Fields = GetFields(this);
            ChildParts = Fields.Cast<BasePart>().ToList();
        }

        public int FirstNonSpaceCharacter { get; set; }

        public ObservableCollection<Field> Fields { get; private set; }
        public Field CurrentField { get { return (Field)CurrentChildPart; } }

        /// <summary>
        /// Joins this segment's code and the current child's path with a hyphen; a blank child path
        /// leaves just the code.
        /// </summary>
        public override string GetCurrentPath()
        {
            if (CurrentChildPart != null)
            {
                string childPath = CurrentChildPart.GetCurrentPath();
                return LocationCode + (String.IsNullOrWhiteSpace(childPath) ? "" : "-" + childPath);
            }
            return LocationCode;
        }

        public override string GetDescriptionName()
        {
            return Header;
        }

        private string header;
        public string Header
        {
            get
            {
                // The header is computed on first read. An empty result, from text shorter than
                // three characters, is cached too, and only Reload recomputes it.
                if (header == null)
                {
                    GetHeader();
                }
                return header;
            }
        }

        private string GetHeader()
        {
            // Text is a string, so overload resolution picks the static string GetHeader, which
            // trims and upper-cases, rather than the span version.
            header = GetHeader(this.Text);
            return header;
        }

        /// <summary>
        /// Gets the three character header of a segment.
        /// </summary>
        /// <param name="segment">The segment.</param>
        /// <returns></returns>
        private ReadOnlySpan<char> GetHeader(ReadOnlySpan<char> segment)
        {
            // Takes the first three characters as they are, without trimming or upper-casing;
            // Slice throws ArgumentOutOfRangeException on shorter input.
            return segment.Slice(0, 3);
        }

        private bool IsSegmentAMessageHeader(ReadOnlySpan<char> segment)
        {
            return segment.StartsWith("MSH".AsSpan()) || segment.StartsWith("FHS".AsSpan()) || segment.StartsWith("BHS".AsSpan());
        }

        public static string GetHeader(string text)
        {
            // Leading spaces are trimmed first, so " pid|x" gives PID. Fewer than three characters
            // after trimming gives an empty string.
            text = text.Trim();
            if (!String.IsNullOrWhiteSpace(text) && text.Length >= 3)
                return text.Substring(0, 3).ToUpper();
            else
                return "";
        }

        /// <summary>
        /// Gets the part text.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public string GetPartText(PathSplitter path)
        {
            // After loading, this descends at most two levels through the first child, so a part
            // with children yields the text of its first descendant rather than its own whole
            // text. An unknown path gives an empty string.
            var p = GetPart(path);

            if (p != null)
            {
                p.Load();

                if (p.ChildParts != null && p.ChildParts.Count > 0)
                {
                    p = p.ChildParts[0];

                    if (p.ChildParts != null && p.ChildParts.Count > 0)
                        p = p.ChildParts[0];
                }

                if (p != null)
                    return p.Text;
            }
            return "";
        }

        /// <summary>
        /// Gets the part text.
        /// </summary>
        /// <param name="field">The field.</param>
        /// <returns></returns>
        public string GetPartNiceText(int field)
        {
            // The path uses this segment's LocationCode as its segment name. The result is trimmed
            // and XML-escaped by SecurityElement.Escape, so characters such as < and & come back
            // as entities.
            var path = new PathSplitter(LocationCode, field);
            return SecurityElement.Escape(GetPartText(path).Trim());
        }

        /// <summary>
        /// Gets the part nice text.
        /// </summary>
        /// <param name="field">The field.</param>
        /// <returns></returns>
        public string GetPartNiceText(int field, int component)
        {
            var path = new PathSplitter(LocationCode, field, component);
            return SecurityElement.Escape(GetPartText(path).Trim());
        }

        /// <summary>
        /// Gets the part nice text.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public string GetPartNiceText(PathSplitter path)
        {
            return SecurityElement.Escape(GetPartText(path).Trim());
        }

        /// <summary>
        /// Gets the current location code.
        /// </summary>
        /// <returns></returns>
        internal string GetCurrentLocationCode()
        {
            // Joins the header and the current field's code with a dot, for example PID.5; with no
            // current field only the header is returned.
            return Header + (CurrentField != null ? "." + CurrentField.LocationCode : "");
        }

        /// <summary>
        /// Gets the HL7 Fields of a Segment
        /// </summary>
        /// <param name="segment">The segment.</param>
        /// <returns></returns>
        public ObservableCollection<Field> GetFields(Segment segment)
        {
            return GetFields(segment.Text);
        }

        public ObservableCollection<Field> GetFields(string text)
        {
            // The first element of the split is the segment code itself, and every element becomes
            // one or more Field objects.
            var tempFields = SplitSegmentIntoFields(text);

            var returnFields = new ObservableCollection<Field>();

            int fieldCounter = 0;

            // In MSH, FHS and BHS the field separator is itself field 1 but does not survive the
            // split as a piece, so it is inserted as an extra element at position 1. The encoding
            // characters then become field 2.
            if (Header == "MSH" || Header == "FHS" || Header == "BHS")
            {
                var tFields = tempFields.ToList();
                tFields.Insert(1, Message.FieldSeperator);
                tempFields = tFields.ToArray();
            }

            // startLocation is each field's character offset within the segment text. It advances
            // by the field's length plus one separator.
            int startLocation = 0;
            int tempFieldLoopCount = 0;
            foreach (var tempField in tempFields)
            {
                int fieldRepeatCount = 0;
                tempFieldLoopCount++;

                var repeatFields = SplitFieldsIntoRepeatFields(tempField);


                // fieldCounter is 2 when the third split piece is reached, which in a header
                // segment is the encoding-character field. That field contains the repeat
                // separator itself, so it is kept whole.
                if (fieldCounter == 2)
                {
                    if (Header == "MSH" || Header == "FHS" || Header == "BHS")
                    {
                        repeatFields = new[] { tempField };
                    }
                }

                foreach (var repeatField in repeatFields)
                {
                    fieldRepeatCount++;

                    string repeatStringIfExits = "";

                    // Repeats after the first share the field number: the counter is stepped back
                    // and [n] is appended. For PID|a|b~c the location codes are empty for PID,
                    // then 1, 2 and 2[2].
                    if (fieldRepeatCount > 1)
                    {
                        repeatStringIfExits = "[" + fieldRepeatCount.ToString() + "]";
                        fieldCounter--;
                    }

                    // The segment-code element gets an empty location code and index -1, and
                    // AllChildParts uses that index to skip it.
                    string locationCode = (fieldCounter == 0 ? "" : fieldCounter.ToString()) + repeatStringIfExits;

                    // In header segments the inserted separator has no text of its own in the
                    // original split, so the offset is pulled back by two. For MSH|^~\&|..., MSH
                    // is at 0, the separator is given 2, and the encoding field lands at 4.
                    if (fieldCounter == 1)
                    {
                        if (Header == "MSH" || Header == "FHS" || Header == "BHS")
                        {
                            startLocation = startLocation - 2;
                        }

                    }
                    Field r = null;
                    // When Message.GetIsShown() is false and a first-repeat field with the same
                    // code already exists, that Field object is reinitialised in place instead of
                    // being replaced. It is marked unloaded, gets no new definition, and is
                    // reloaded only if its components were already built; later repeats are always
                    // created new.
                    if (!Message.GetIsShown() && Fields != null && fieldRepeatCount == 1 && Fields.FirstOrDefault(f => f.LocationCode == locationCode) is Field oldField)
                    {

                        r = oldField;
                        r.IsLoaded = false;
                        r.Initialize(repeatField, this, locationCode, fieldCounter - 1, startLocation, null);
                        if (r.Components != null)
                            r.Reload();

                    }
                    else
                    {

                        // A new field gets the definition for its zero-based index, fieldCounter -
                        // 1.
                        r = new Field(repeatField, this, locationCode, fieldCounter - 1, startLocation, GetDefinitionByIndex(fieldCounter - 1));
                    }

                    // RepeatGroup is the 1-based position of the separator-delimited piece, so all
                    // repeats of one field share it. IsFieldRepeated is set on every member of a
                    // piece that has more than one repeat.
                    r.RepeatGroup = tempFieldLoopCount.ToString();;
                    if (repeatFields.Length > 1)
                        r.IsFieldRepeated = true;

                    returnFields.Add(r);
                    fieldCounter++;
                    startLocation = startLocation + repeatField.Length + 1;
                }
                //If it had no repeats, don't get confused by the above counter.
                if (fieldRepeatCount == 0)
                    startLocation = startLocation + tempField.Length + 1;

            }

            return returnFields;

        }

        /// <summary>
        /// Splits the segment into Fields.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public string[] SplitSegmentIntoFields(string text)
        {
            return Split(text, Message.FieldSeperator);
        }

        /// <summary>
        /// Splits the fields into repeat fields.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns></returns>
        public string[] SplitFieldsIntoRepeatFields(string text)
        {
            return Split(text, Message.FieldRepeatSeperator);
        }

        /// <summary>
        /// Gets the field at the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public BasePart GetField(PathSplitter path)
        {
            // Repeat indexes [0] and [1] both map to the plain field number because the first
            // repeat is stored without a suffix. PID-5[2] looks up 5[2], and a missing repeat
            // index appends nothing.
            var locationCode = (path.FieldRepeatIndex == "[0]" || path.FieldRepeatIndex == "[1]" ? path.Field : path.Field + path.FieldRepeatIndex);
            return Fields.Where(p => p.LocationCode == locationCode).FirstOrDefault();
        }

        protected override void OnChildPartsChanged()
        {

        }
        /// <summary>
        /// Gets the part.
        /// </summary>
        /// <param name="field">The field.</param>
        /// <returns></returns>
        public BasePart GetPart(int field)
        {
            var path = new PathSplitter(LocationCode, field);
            return GetPart(path);
        }

        /// <summary>
        /// Gets the part.
        /// </summary>
        /// <param name="field">The field.</param>
        /// <param name="component">The component.</param>
        /// <returns></returns>
        public BasePart GetPart(int field, int component)
        {
            var path = new PathSplitter(LocationCode, field, component);
            return GetPart(path);
        }

        /// <summary>
        /// Gets the part.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public override BasePart GetPart(PathSplitter path)
        {
            Load();
            if (!String.IsNullOrEmpty(path.Field))
            {
                var field = GetField(path);
                // A field-level path returns the field, or null when no field has that code.
                if (path.PathTerminationPoint == PathTypes.Field || path.PathTerminationPoint == PathTypes.FieldRepeatIndex)
                    return field;
                if (field != null)
                {
                    var part = field.GetPart(path);
                    if (part != null)
                        return part;
                    // When the field has no deeper part and the path asks for component 1, or
                    // component 1 subcomponent 1, the field itself is returned as its own first
                    // component.
                    if ((path.PathTerminationPoint == PathTypes.Component && path.Component == "1") || (path.PathTerminationPoint == PathTypes.SubComponent && path.Component == "1" && path.SubComponent == "1"))
                        return field;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets the current path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!String.IsNullOrEmpty(path.Field))
            {
                var field = (Field)GetField(path);
                if (field != null)
                {
                    CurrentChildPart = field;
                    // The child's position is relative to the field, so the field's offset is
                    // added to it. If the child returns null, the whole field span is used, and
                    // the current child stays set either way.
                    var pos = CurrentChildPart.SetCurrentPath(path);
                    if (pos != null)
                    {
                        pos.Start = pos.Start + CurrentField.LocationOfFirstCharacter;
                        return pos;
                    }
                    else
                        return new PositionInTheDocument(CurrentField.LocationOfFirstCharacter, CurrentField.Text.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The segment is reassembled from its fields rather than taken from Text, using each
            // field's ToString when it has children.
            var s = "";
            if (Fields != null)
            {
                foreach (var field in Fields)
                {
                    // A field whose text equals the field separator is skipped, which drops the
                    // inserted MSH-1 so the separator is not doubled. A field reporting
                    // IsRepeatField replaces the trailing field separator with the repeat
                    // separator, so PID|a|b| followed by repeat c gives PID|a|b~c|.
                    if (field.Text != Message.FieldSeperator)
                        if (field.IsRepeatField)
                        {
                            if (field.HasChildren)
                                s = s.Substring(0, s.Length - 1) + Message.FieldRepeatSeperator + field.ToString() + Message.FieldSeperator;
                            else
                                s = s.Substring(0, s.Length - 1) + Message.FieldRepeatSeperator + field.Text + Message.FieldSeperator;
                        }
                        else
                        {
                            if (field.HasChildren)
                                s = s + field.ToString() + Message.FieldSeperator;
                            else
                                s = s + field.Text + Message.FieldSeperator;
                        }
                }
            }
            else
                s = Text;

            // The final separator is removed, except when the result is four characters or fewer,
            // such as PID|.
            if (s.EndsWith(Message.FieldSeperator, StringComparison.Ordinal) && s.Length > 4)
                s = s.Substring(0, s.Length - 1);

            return s;
        }

        public bool IsHeader
        {
            // Only MSH counts here, not FHS or BHS.
            get { return Header == "MSH"; }
        }

        /// <summary>
        /// This is one shared collection: each AllChildParts read clears and refills it, and
        /// CurrentAllChildParts returns its latest contents without rebuilding.
        /// </summary>
        ObservableCollection<BasePart> allChildParts = new ObservableCollection<BasePart>();
        public ObservableCollection<BasePart> CurrentAllChildParts
        {
            get { return allChildParts; }
        }
        public ObservableCollection<BasePart> AllChildParts
        {
            get
            {
                // The getter flattens fields, their children and grandchildren, loading each item
                // before reading its children. Index -1 excludes the segment-code element, and
                // empty texts are left out unless ShowFieldsWithEmptyValues is set; a hidden
                // item's children are still visited.
                var showEmptyFields = SharedSettings.ShowFieldsWithEmptyValues;

                allChildParts.Clear();

                if (ChildParts != null)
                {
                    foreach (var item in ChildParts)
                    {
                        if (item != null && item.Index > -1)
                        {//then we have a field

                            if (showEmptyFields || !String.IsNullOrEmpty(item.Text))
                                allChildParts.Add(item);

                            item.Load();
                            if (item.ChildParts != null)
                            {
                                foreach (var subItem in item.ChildParts)
                                {
                                    if (showEmptyFields || !String.IsNullOrEmpty(subItem.Text))
                                        allChildParts.Add(subItem);

                                    subItem.Load();
                                    if (subItem.ChildParts != null)
                                    {
                                        foreach (var component in subItem.ChildParts)
                                        {
                                            if (showEmptyFields || !String.IsNullOrEmpty(component.Text))
                                                allChildParts.Add(component);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return allChildParts;
            }
        }

        public IHL7Fields GetFields()
        {
            Load();
            return new Fields(Fields);
        }

        public IHL7Field GetField(int fieldLocation)
        {
            var d = DebuggerDisplay;
            Load();
            // This matches the plain number, so only the first repeat of a field is found.
            return Fields.Where(p => p.LocationCode == fieldLocation.ToString()).FirstOrDefault();

        }

        public IHL7Field GetField(int fieldLocation, int repeatIndex)
        {
            Load();
            string locationCode = fieldLocation.ToString();
            // A repeat index of 1 or less maps to the plain code; repeat 3 of field 5 gives 5[3].
            if (repeatIndex > 1)
                locationCode += "[" + repeatIndex.ToString() + "]";

            return GetField(locationCode);
        }

        public IHL7Field GetField(string locationCode)
        {
            Load();
            return Fields.Where(p => p.LocationCode == locationCode).FirstOrDefault();
        }

        void IHL7Part.SetText(string text)
        {
            // The new text is stored and the parent's text rebuilt before Reload re-parses, so the
            // reload works from the new text.
            base.SetTextQuietly(text);
            RebuildParentTextQuietly();
            Reload();
        }

        public string GetFieldValue(int fieldLocation)
        {
            var field = GetField(fieldLocation);
            if (field != null)
                return field.Text;
            // A missing field yields an empty string rather than null, and the component and
            // subcomponent getters below follow the same rule.
            return "";
        }

        public string GetFieldValue(int fieldLocation, int repeatIndex)
        {
            var field = GetField(fieldLocation, repeatIndex);
            if (field != null)
                return field.Text;
            return "";
        }
        public string GetComponentValue(int fieldLocation, int componentLocation)
        {
            var field = GetField(fieldLocation);
            if (field != null)
                return field.GetComponentValue(componentLocation);
            return "";
        }

        public string GetComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation)
        {
            var field = GetField(fieldLocation, fieldRepeatIndex);
            if (field != null)
                return field.GetComponentValue(componentLocation);
            return "";
        }

        public string GetSubComponentValue(int fieldLocation, int componentLocation, int subComponentLocation)
        {
            var field = GetField(fieldLocation);
            if (field != null)
                return field.GetSubComponentValue(componentLocation, subComponentLocation);
            return "";
        }

        public string GetSubComponentValue(int fieldLocation, int fieldRepeatIndex, int componentLocation, int subComponentLocation)
        {
            var field = GetField(fieldLocation, fieldRepeatIndex);
            if (field != null)
                return field.GetSubComponentValue(componentLocation, subComponentLocation);
            return "";
        }
    }

    /// <summary>
    /// The debugger view shows text, code, header, the field list and the definition description,
    /// with Unavailable when no definition is attached.
    /// </summary>
    public class SegmentDebuggingProxy
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Segment BaseType { get; set; }
        public SegmentDebuggingProxy(Segment basetype)
        {
            BaseType = basetype;
        }
        public string Text { get { return BaseType.Text; } }
        public string LocationCode { get { return BaseType.LocationCode; } }
        public string Header { get { return BaseType.Header; } }
        public ICollection<IHL7Field> DebugHelperFields { get { return BaseType.GetFields(); } }
        public string DebugHelperDescription
        {
            get
            {
                if (BaseType.XPart != null)
                    return BaseType.XPart.Description;
                else
                    return "Unavailable";
            }
        }
    }
}
