/*
 * Parses HL7-style location paths such as PID-5.2 or OBX[3]-5[2].1.1 into segment, segment index,
 * field, field repeat index, component and subcomponent strings, and records in
 * PathTerminationPoint where parsing stopped. The string constructors and Split run SplitInternal,
 * which walks the path left to right by character position and assigns each part through its
 * property setter. Those setters do the numeric checks and set IsValid, IsInvalidBecauseOfError
 * and InvalidReason as side effects, so a failure can come from either the walker or a setter, and
 * whichever writes InvalidReason last wins. The numeric constructors skip parsing and fill the
 * parts directly. The To...Path methods and ToString rebuild a normalised path from the stored
 * parts, and PathSplitterConverter stores an instance in JSON as that string and rebuilds it
 * through the single-string constructor.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DravaZo
{
    /// <summary>
    /// Just a helper class for breaking a message part path into its forms
    /// </summary>
    [Serializable]
    public class PathSplitter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="T:PathSplitter"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public PathSplitter(string path)
        {
            // OriginalPath is used only to quote the path in error messages. ReturnWholeSegments
            // is false here, so a bare three-letter code such as PID is reported as too short.
            this.OriginalPath = path;
            this.IsValid = true;
            this.PathTerminationPoint = this.SplitInternal(path);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:PathSplitter"/> class.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="returnWholeSegments">if set to <c>true</c> [return whole segments].</param>
        public PathSplitter(string path, bool returnWholeSegments)
        {
            this.OriginalPath = path;
            this.IsValid = true;
            // ReturnWholeSegments must be set before SplitInternal runs, because it decides
            // whether a three-character path like PID is accepted and ends at PathTypes.Segment.
            this.ReturnWholeSegments = returnWholeSegments;
            this.PathTerminationPoint = this.SplitInternal(path);
        }

        public PathSplitter(SegmentsEnum segment)
        {
            // Segment gets the enum member's name and no parsing happens; OriginalPath stays null,
            // so no SplitInternal checks run for the numeric constructors.
            this.Segment = Enum.GetName(typeof(SegmentsEnum), segment);
            this.PathTerminationPoint = PathTypes.Segment;
            this.IsValid = true;
        }

        public PathSplitter(string segment, int field)
        {
            this.Segment = segment;
            // IsValid is set before Field because the Field setter may clear it: a negative field
            // number becomes a string such as -1, whose hyphen fails the numeric check.
            this.IsValid = true;
            this.Field = field.ToString();
            this.PathTerminationPoint = PathTypes.Field;
        }

        public PathSplitter(SegmentsEnum segment, int field)
            : this(segment)
        {
            // Each chained constructor builds on the shorter one and then moves
            // PathTerminationPoint one level deeper.
            this.Field = field.ToString();
            this.PathTerminationPoint = PathTypes.Field;
        }

        public PathSplitter(SegmentsEnum segment, int field, int component)
            : this(segment, field)
        {
            this.Component = component.ToString();
            this.PathTerminationPoint = PathTypes.Component;
        }

        public PathSplitter(string segment, int field, int component)
            : this(segment, field)
        {
            this.Component = component.ToString();
            this.PathTerminationPoint = PathTypes.Component;
        }

        public PathSplitter(SegmentsEnum segment, int field, int component, int subComponent)
            : this(segment, field, component)
        {
            this.SubComponent = subComponent.ToString();
            this.PathTerminationPoint = PathTypes.SubComponent;
        }

        public PathSplitter(string segment, int field, int component, int subComponent)
            : this(segment, field, component)
        {
            this.SubComponent = subComponent.ToString();
            this.PathTerminationPoint = PathTypes.SubComponent;
        }

        /// <summary>
        /// Gets or sets the original path.
        /// </summary>
        /// <value>The original path.</value>
        public string OriginalPath { get; private set; }
        /// <summary>
        /// Gets or sets the path termination point.
        /// </summary>
        /// <value>The path termination point.</value>
        public PathTypes PathTerminationPoint { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether [return whole segments].
        /// </summary>
        /// <value><c>true</c> if [return whole segments]; otherwise, <c>false</c>.</value>
        public bool ReturnWholeSegments { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        [DefaultValue(true)]
        public bool IsValid { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is invalid because of error.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is invalid because of error; otherwise, <c>false</c>.
        /// </value>
        public bool IsInvalidBecauseOfError { get; set; }
        /// <summary>
        /// Gets or sets the invalid reason.
        /// </summary>
        /// <value>The invalid reason.</value>
        public string InvalidReason { get; set; }

        /// <summary>
        /// Splits the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        public void Split(string path)
        {
            // Split re-parses into this instance, but OriginalPath is not updated, so error
            // messages still quote the path given to the constructor.
            this.PathTerminationPoint = this.SplitInternal(path);
        }

        /// <summary>
        /// Splits the internal.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <returns></returns>
        private PathTypes SplitInternal(string path)
        {
            // Only the validity flags are reset here; Segment, Field and the other parts are
            // overwritten only where the new path reaches them.
            this.IsInvalidBecauseOfError = false;
            this.IsValid = true;
            this.InvalidReason = "";

            // The minimum length depends on ReturnWholeSegments: 3 characters when whole segments
            // are allowed, 4 otherwise. These checks record the problem but do not return, so
            // parsing continues and a later step may overwrite InvalidReason.
            if (this.ReturnWholeSegments)
            {
                if (path.Length < 3)
                {
                    this.IsValid = false;
                    this.InvalidReason = "The path '" + this.OriginalPath + "' is too short.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                    this.IsInvalidBecauseOfError = true;
                }

            }
            else
            {
                if (path.Length < 4)
                {
                    this.IsValid = false;
                    this.InvalidReason = "The path '" + this.OriginalPath + "' is too short.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                    this.IsInvalidBecauseOfError = true;
                }

            }
            // Position 3 must be the separator after the three-letter code. PIDX fails here and
            // returns PathTypes.Segment, while PID.5 passes and its dot is turned into a hyphen
            // further down.
            if (path.Length > 3 && path.Substring(3, 1) != "-" && path.Substring(3, 1) != "." && path.Substring(3, 1) != "[")
            {
                this.IsValid = false;
                this.InvalidReason = "The path '" + this.OriginalPath + "' must include a three letter code, then be followed by either a - or a [.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                this.IsInvalidBecauseOfError = true;
                return PathTypes.Segment;
            }

            // A path under three characters cannot hold a segment code, so parsing stops with
            // PathTypes.None before any Substring on it. A null path has already failed on
            // path.Length with a NullReferenceException.
            if (path.Length < 3)
            {
                this.IsValid = false;
                this.InvalidReason = "The path '" + this.OriginalPath + "' is too short.  A valid HL7 path looks like PID-5.2 or with repeated segments and fields like OBX[3]-5[2].1.1";
                this.IsInvalidBecauseOfError = true;
                return PathTypes.None;
            }
            // The code is upper-cased, so pid-5 and PID-5 give the same Segment.
            this.Segment = path.Substring(0, 3).ToUpper();

            // A path that is only a segment code ends here. It returns PathTypes.Segment when
            // whole segments are allowed, and otherwise PathTypes.Hyphen with the too-short error
            // recorded above.
            if (this.ReturnWholeSegments)
            {
                if (path.Length == 3)
                    return PathTypes.Segment;
            }
            else
            {
                if (path.Length == 3)
                    return PathTypes.Hyphen;
            }
            // end is the index of the next character to read.
            int end = 3;

            // A bracketed segment index keeps its brackets. For OBX[3]-5 the closing bracket is at
            // 5, Substring(3, 3) gives [3], and end moves to 6, the hyphen.
            if (path.Substring(3, 1) == "[")
            {
                end = path.IndexOf("]", 4);
                // IndexOf returns -1 when no closing bracket exists, which is the only way end can
                // be below 4 here. The unterminated text is stored as the index and parsing stops.
                if (end < 4)
                {
                    this.IsValid = false;
                    this.InvalidReason = "Segment Index not complete for path '" + this.OriginalPath + "'";
                    this.SegmentIndex = path.Substring(3);
                    return PathTypes.SegmentIndex;
                }

                this.SegmentIndex = path.Substring(3, end - 2);
                end++;
                if (path.Length == end)
                    return PathTypes.SegmentIndex;
            }

            if (path.Length == end)
                return PathTypes.Hyphen;
            // A dot right after the segment part is treated as the hyphen, so PID.5.2 is parsed as
            // PID-5.2. Later Substring calls read this rewritten string, while error messages
            // quote OriginalPath.
            if (path.Length > end && path.Substring(end, 1) == ".")
            {
                path = path.Substring(0, end) + "-" + (path.Length > end + 1 ? path.Substring(end + 1) : "");

            }
            // After the optional index, any character other than a hyphen ends parsing; for
            // example OBX[3]5 returns PathTypes.Hyphen.
            if (path.Length > end && path.Substring(end, 1) != "-")
            {
                this.IsValid = false;
                this.InvalidReason = "A '-' must follow the Segment index for path '" + this.OriginalPath + "'";
                this.IsInvalidBecauseOfError = true;
                return PathTypes.Hyphen;
            }

            // A path that ends at the hyphen, such as PID-, has no field. It is marked invalid,
            // but IsInvalidBecauseOfError stays false.
            if (path.Length == end + 1)
            {
                this.IsValid = false;
                this.InvalidReason = "A Field must be provided after the '-' for path '" + this.OriginalPath + "'";
                return PathTypes.Field;
            }

            // This skips the hyphen. The field runs to the next dot, bracket or hyphen, or to the
            // end of the path.
            end++;

            int start = end;
            end = path.IndexOfAny(".[-".ToCharArray(), start);

            // For PID-5 no delimiter follows, so Field is 5 and parsing stops at PathTypes.Field.
            if (end == -1)
            {
                this.Field = path.Substring(start);
                return PathTypes.Field;
            }

            // Assigning Field runs its setter, which trims the text and flags non-numeric values.
            // Empty field text passes because IsNumeric accepts an empty string.
            this.Field = path.Substring(start, end - start);

            // A field repeat index keeps its brackets. For OBX[3]-5[2].1 start is the bracket at 8
            // and the closing bracket is at 10, so FieldRepeatIndex becomes [2] and end moves to
            // 11, the dot.
            if (path.Substring(end, 1) == "[")
            {
                start = end;
                end = path.IndexOf("]", end + 1);
                // end is -1 when no closing bracket follows; the remainder is stored as the repeat
                // index and parsing stops.
                if (end < start + 1)
                {
                    this.IsValid = false;
                    this.InvalidReason = "Field Repeat Index not complete for path '" + this.OriginalPath + "'";
                    this.FieldRepeatIndex = path.Substring(start);
                    return PathTypes.FieldRepeatIndex;
                }

                this.FieldRepeatIndex = path.Substring(start, end - start + 1);
                end++;
                if (path.Length == end)
                {
                    if (String.IsNullOrEmpty(this.FieldRepeatIndex))
                        return PathTypes.Field;
                    return PathTypes.FieldRepeatIndex;
                }
            }

            // A component must follow a dot or hyphen. Any other character here, such as a second
            // opening bracket in PID-5[2][3], fails with PathTypes.Dot.
            if (path.Substring(end, 1) == "." || path.Substring(end, 1) == "-")
            {
                start = end;
                end = path.IndexOfAny(".[-".ToCharArray(), end + 1);

                // if no futher characters then return
                if (end < start + 1)
                {
                    // With no further delimiter, the rest of the path is the component. PID-5.2
                    // gives Component 2, while PID-5. gives an empty component, which is reported
                    // invalid.
                    this.Component = path.Substring(start + 1);
                    if (this.Component == "")
                    {
                        this.IsValid = false;
                        this.InvalidReason = "A Component must be provided after the '.' for path '" + this.OriginalPath + "'.";
                    }

                    return PathTypes.Component;
                }
                // For PID-5.2.1, start is the dot at 5 and the next dot is at 7. end becomes 8 and
                // Substring(6, 1) gives Component 2, then end becomes 9, one past the
                // subcomponent's first character.
                end++;

                this.Component = path.Substring(start + 1, end - start - 2);
                end++;
            }
            else
            {
                this.IsValid = false;
                this.IsInvalidBecauseOfError = true;
                this.InvalidReason = "A '.' must be provided after the Field index in order to represent a Component for path '" + this.OriginalPath + "'";
                return PathTypes.Dot;
            }

            // end - 1 is the first character after the component's delimiter, so PID-5.2.1 gives
            // SubComponent 1 and PID-5.2. has nothing left and is invalid. All remaining text,
            // including any further delimiters, becomes the subcomponent and is judged by its
            // setter.
            if (end - 1 < path.Length)
            {
                this.SubComponent = path.Substring(end - 1);
            }
            else
            {
                this.IsValid = false;
                this.InvalidReason = "A Sub Component must be provided after the '.' for path '" + this.OriginalPath + "'.";
            }

            return PathTypes.SubComponent;
        }

        /// <summary>
        /// Gets or sets the seg.
        /// </summary>
        /// <value>The seg.</value>
        public string Segment { get; set; }
        private string segmentIndex;
        /// <summary>
        /// Gets or sets the index of the seg.
        /// </summary>
        /// <value>The index of the seg.</value>
        public string SegmentIndex
        {
            get { return this.segmentIndex; }
            set
            {
                // The checks apply only to values wrapped in brackets, so an unterminated value
                // such as [3 from the parser is stored unchecked. [] is reported as empty, and the
                // inner text is judged by IsNumeric, so [1.5] passes here.
                if (value != null && value.StartsWith("[", StringComparison.Ordinal) && value.EndsWith("]", StringComparison.Ordinal))
                {
                    if (value.Length < 3)
                    {
                        this.IsValid = false;
                        this.IsInvalidBecauseOfError = true;
                        this.InvalidReason = "No segment index value is provided between the []'s for path '" + this.OriginalPath + "'";
                    }
                    else if (!this.IsNumeric(value.Substring(1, value.Length - 2)))
                    {
                        this.IsValid = false;
                        this.IsInvalidBecauseOfError = true;
                        this.InvalidReason = "The segment index must be a number for path '" + this.OriginalPath + "'";
                    }
                }
                this.segmentIndex = value;
            }
        }
        /// <summary>
        /// Gets the index of the seg actual.
        /// </summary>
        /// <value>The index of the seg actual.</value>
        public int SegmentIndexInt
        {
            get
            {
                // A null or unbracketed index means the first occurrence. Otherwise the brackets
                // are trimmed and the rest is parsed; TryParse writes 0 on failure, so [1.5]
                // throws just as [0] does.
                if (this.segmentIndex != null && this.segmentIndex.StartsWith("[", StringComparison.Ordinal))
                {
                    int segIndex = 1;
                    Int32.TryParse(this.segmentIndex.Trim(new char[] { '[', ']' }), out segIndex);
                    if (segIndex == 0)
                    {
                        throw new Exception("HL7 paths are 1 based arrays.  You cannot have a path with an index of 0.  E.g PID[0] is invalid, but PID[1] is, and is probably what you are after.");

                    }

                    return segIndex;
                }
                return 1;
            }
        }
        /// <summary>
        /// The field repeat index
        /// </summary>
        private string fieldRepeatIndex;
        /// <summary>
        /// Gets or sets the index of the field repeat.
        /// </summary>
        /// <value>The index of the field repeat.</value>
        public string FieldRepeatIndex
        {
            get { return this.fieldRepeatIndex; }
            set
            {
                if (value != null && value.StartsWith("[", StringComparison.Ordinal) && value.EndsWith("]", StringComparison.Ordinal))
                {
                    if (value.Length < 3)
                    {
                        this.IsValid = false;
                        this.IsInvalidBecauseOfError = true;
                        this.InvalidReason = "No field repeat index value is provided between the []'s for path '" + this.OriginalPath + "'";
                    }
                    else if (!this.IsNumeric(value.Substring(1, value.Length - 2)))
                    {
                        this.IsValid = false;
                        this.IsInvalidBecauseOfError = true;
                        this.InvalidReason = "The field repeat index must be a number for path '" + this.OriginalPath + "'";
                    }
                }
                this.fieldRepeatIndex = value;
            }
        }
        /// <summary>
        /// Gets the index of the field repeat actual.
        /// </summary>
        /// <value>The index of the field repeat actual.</value>
        public int FieldRepeatIndexInt
        {
            get
            {
                // This follows the same rule as SegmentIndexInt: a missing index means 1, and [0]
                // or an unparsable index such as [x] throws.
                if (this.fieldRepeatIndex != null && this.fieldRepeatIndex.StartsWith("[", StringComparison.Ordinal))
                {
                    int fieldRepeatIndex = 1;
                    Int32.TryParse(this.fieldRepeatIndex.Trim(new char[] { '[', ']' }), out fieldRepeatIndex);
                    if (fieldRepeatIndex == 0)
                    {
                        throw new Exception("HL7 paths are 1 based arrays.  You cannot have a path with an index of 0.  E.g PID-5[0] is invalid, but PID-5[1] is, and is probably what you are after.");

                    }

                    return fieldRepeatIndex;
                }
                return 1;
            }
        }

        /// <summary>
        /// Determines whether the specified number is numeric.
        /// </summary>
        /// <param name="number">The number.</param>
        /// <returns>
        ///   <c>true</c> if the specified number is numeric; otherwise, <c>false</c>.
        /// </returns>
        private bool IsNumeric(string number)
        {
            // Every character that is not a digit or a dot is removed, and the result is compared
            // with the input. So 12 and 1.2 pass, 1a and -1 fail, and an empty string passes; the
            // number of dots is not limited.
            return Regex.Replace(number, "[^.0-9]", "") == number;
        }

        /// <summary>
        /// The _field
        /// </summary>
        private string _field;
        /// <summary>
        /// Gets or sets the field.
        /// </summary>
        /// <value>The field.</value>
        public string Field
        {
            get
            {
                return this._field;
            }
            set
            {
                if (value != null)
                {
                    // The value is trimmed before it is both checked and stored, so a field given
                    // as " 5 " is kept as 5.
                    value = value.Trim();

                    if (!this.IsNumeric(value))
                    {
                        this.IsValid = false;
                        this.IsInvalidBecauseOfError = true;
                        this.InvalidReason = "The Field must be a number for path '" + this.OriginalPath + "'";

                    }
                }
                this._field = value;
            }
        }
        private string component;
        /// <summary>
        /// Gets or sets the component.
        /// </summary>
        /// <value>The component.</value>
        public string Component
        {
            get { return this.component; }
            set
            {
                if (value != null)
                {
                    value = value.Trim();
                    if (!this.IsNumeric(value))
                    {
                        this.IsValid = false;
                        this.IsInvalidBecauseOfError = true;
                        this.InvalidReason = "The Component must be a number for path '" + this.OriginalPath + "'";
                    }
                }
                this.component = value;
            }
        }

        private string subComponent;
        /// <summary>
        /// Gets or sets the sub component.
        /// </summary>
        /// <value>The sub component.</value>
        public string SubComponent
        {
            get { return this.subComponent; }
            set
            {
                if (value != null)
                {
                    value = value.Trim();
                    // Unlike Field and Component, a trailing dot is rejected here. This catches
                    // PID-5.2.1., whose leftover text 1. ends in a delimiter.
                    if (!this.IsNumeric(value) || value.EndsWith(".", StringComparison.Ordinal))
                    {
                        this.IsValid = false;
                        this.IsInvalidBecauseOfError = true;
                        this.InvalidReason = "The SubComponent must be a number for path '" + this.OriginalPath + "'";
                    }
                }
                this.subComponent = value;
            }
        }

        /// <summary>
        /// Converts to componentterminatingpath.
        /// </summary>
        /// <returns></returns>
        public string ToComponentTerminatingPath()
        {
            // Rebuilds the path down to the component and leaves out any subcomponent. Indexes are
            // written as stored, brackets included, and the component is written only when a field
            // exists.
            StringBuilder path = new StringBuilder();
            path.Append(this.Segment);
            path.Append(this.SegmentIndex);

            if (!String.IsNullOrEmpty(this.Field))
            {
                path.Append("-");
                path.Append(this.Field);
                path.Append(this.FieldRepeatIndex);
                if (!String.IsNullOrEmpty(this.Component))
                {
                    path.Append(".");
                    path.Append(this.Component);
                }
            }
            return path.ToString();
        }

        /// <summary>
        /// Converts to fieldrepeatindexterminatingpath.
        /// </summary>
        /// <returns></returns>
        public string ToFieldRepeatIndexTerminatingPath()
        {
            // Builds the same output as the component form but stops after the field repeat index.
            StringBuilder path = new StringBuilder();
            path.Append(this.Segment);
            path.Append(this.SegmentIndex);

            if (!String.IsNullOrEmpty(this.Field))
            {
                path.Append("-");
                path.Append(this.Field);
                path.Append(this.FieldRepeatIndex);
            }
            return path.ToString();
        }

        /// <summary>
        /// Converts to fieldterminatingpath.
        /// </summary>
        /// <returns></returns>
        public string ToFieldTerminatingPath()
        {
            // Leaves out the repeat index, so a parsed OBX[3]-5[2].1 becomes OBX[3]-5.
            StringBuilder path = new StringBuilder();
            path.Append(this.Segment);
            path.Append(this.SegmentIndex);

            if (!String.IsNullOrEmpty(this.Field))
            {
                path.Append("-");
                path.Append(this.Field);
            }
            return path.ToString();
        }

        /// <summary>
        /// Converts to segmentindexterminatingpath.
        /// </summary>
        /// <returns></returns>
        public string ToSegmentIndexTerminatingPath()
        {
            // Keeps only the segment code and its bracketed index, for example OBX[3].
            StringBuilder path = new StringBuilder();
            path.Append(this.Segment);
            path.Append(this.SegmentIndex);
            return path.ToString();
        }

        /// <summary>
        /// Converts to segmentterminatingpath.
        /// </summary>
        /// <returns></returns>
        public string ToSegmentTerminatingPath()
        {
            StringBuilder path = new StringBuilder();
            path.Append(this.Segment);
            return path.ToString();
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Rebuilds the normalised path from the stored parts, so a parsed PID.5.2 prints as
            // PID-5.2. Each deeper part is written only when the one above it is non-empty, so a
            // subcomponent without a component is dropped.
            StringBuilder path = new StringBuilder();
            path.Append(this.Segment);
            path.Append(this.SegmentIndex);

            if (!string.IsNullOrEmpty(this.Field))
            {
                path.Append("-");
                path.Append(this.Field);
                path.Append(this.FieldRepeatIndex);

                if (!string.IsNullOrEmpty(this.Component))
                {
                    path.Append(".");
                    path.Append(this.Component);

                    if (!string.IsNullOrEmpty(this.SubComponent))
                    {
                        path.Append(".");
                        path.Append(this.SubComponent);
                    }
                }
            }
            return path.ToString();
        }
    }

    /// <summary>
    /// Stores a PathSplitter in JSON as its ToString text and reads it back by re-parsing that text
    /// with the single-string constructor. ReturnWholeSegments and the validity flags are therefore
    /// not carried, and a bare segment code read back is marked too short.
    /// </summary>
    public class PathSplitterConverter : Newtonsoft.Json.JsonConverter
    {

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PathSplitter);
        }

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            // Only a JSON string token is accepted; a null or any other token throws
            // JsonSerializationException.
            if (reader.TokenType == Newtonsoft.Json.JsonToken.String)
            {
                return new PathSplitter(reader.Value.ToString());
            }
            else
            {
                throw new Newtonsoft.Json.JsonSerializationException("Unexpected token type for PathSplitter conversion.");
            }
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
        {
            var pathObj = (PathSplitter)value;
            writer.WriteValue(pathObj.ToString());
        }
    }
}
