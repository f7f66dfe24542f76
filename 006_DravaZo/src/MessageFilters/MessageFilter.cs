/*
 * Decides whether a list of conditions holds for a workflow instance, and holds the formatting
 * options applied to a value before it is compared. Each filter resolves a source value, and for
 * comparers that need one a comparison value, either by expanding workflow variable text or by
 * reading a path from a message found by setting id and direction; Compare then tests the source
 * text. EvaluateConditions walks an ordered list in which FilterGroup entries act as separators,
 * combining criteria left to right by their AND/OR conjunctions and writing trace entries when the
 * instance captures trace provenance. Process overwrites Value with the resolved comparison text,
 * so a filter carries state from one evaluation to the next.
 */
using DravaZo.DataTables;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace DravaZo.MessageFilters
{
    /// <summary>
    /// This class saves the formatting opptions of a message filter value
    /// </summary>
    [Serializable]
    public sealed class MessageFilterValueFormatting : IValueCanBeFormatted
    {

        /// <summary>
        /// Start, End and IsActivityBinding carry [JsonIgnore], so Json.NET leaves them out of
        /// serialized settings and they hold their defaults after deserialization.
        /// </summary>
        [JsonIgnore]
        public int Start { get; set; }

        [JsonIgnore]
        public int End { get; set; }

        public DravaZo.Functions.Encodings Encoding { get; set; }

        public string Format { get; set; }

        /// <summary>
        /// True for any non-empty Format, including whitespace-only text such as " ".
        /// </summary>
        [JsonIgnore]
        public bool hasFormat
        {
            get
            {
                return !String.IsNullOrEmpty(Format);
            }
        }

        [JsonIgnore]
        public bool IsActivityBinding { get; set; }

        /// <summary>
        /// Text format (Normal, Title Case, UPPER CASE, lower case)
        /// </summary>
        public DravaZo.Functions.TextFormats TextFormat { get; set; }

        /// <summary>
        /// Truncation
        /// </summary>
        public DravaZo.Functions.Truncation Truncation { get; set; } 


        /// <summary>
        /// Truncatetaion length
        /// </summary>
        [DefaultValue(50)]
        public int TruncationLength { get; set; } = 50;

        /// <summary>
        /// The length of the string that is to be padded (Set this to 1 longer than the largest string you want to pad with n)
        /// </summary>
        public int PaddingLength { get; set; }

        /// <summary>
        /// The value to be replaced
        /// </summary>
        public string Replace { get; set; }

        /// <summary>
        /// The value to replace the removed value with.
        /// </summary>
        public string ReplaceWith { get; set; }


        /// <summary>
        /// The value of characters to be removed
        /// </summary>
        public string Remove { get; set; }

        /// <summary>
        /// The data table with lookup items
        /// </summary>
        public string Lookup { get; set; }

        
    }

    /// <summary>
    /// Base of all criteria: subclasses supply Compare and CriteriaText and may override
    /// ComparerUsesValue and Validate. PropertyChanged is raised by the setters for conjunction
    /// visibility, validity, settings, types and directions, but not by Path, ToPath or Value.
    /// </summary>
    [Serializable]
    /// <summary>
    /// This class defines a the settings used to filter a an HL7 message
    /// </summary>
    public abstract class MessageFilter : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for Path and ToPath; either setter drops the cached PathSplitter.
        /// </summary>
        private string path, toPath;
        private bool isConjunctionVisible;
        /// <summary>
        /// Built lazily from Path by the PathSplitter getter and cached until Path, ToPath or
        /// Validate sets it back to null.
        /// </summary>
        private PathSplitter pathSplitter;

        /// <summary>
        /// Compares the a HL7 message with the filter
        /// </summary>
        /// <param name="part">The HL7 part from which to extract any value from and test</param>
        /// <returns>True if the comparison was successful.</returns>
        public abstract bool Compare(BasePart part);

        public abstract bool Compare(string valueText);

        [DravaZo.Integrations.AiIgnoreAttribute]
        public abstract string CriteriaText { get; }

        /// <summary>
        /// The path within a HL7 message to extract a value from. This is only used if this is a filter within a message.       
        /// </summary>
        public string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
                // Clearing the cache makes the next PathSplitter read parse the new path instead
                // of the old one.
                pathSplitter = null;
            }
        }
        /// <summary>
        /// The path within a HL7 message used to check if value is in a table.
        /// </summary>
        public String ToPath
        {
            get
            {
                return toPath;
            }
            set
            {
                toPath = value;
                pathSplitter = null;
            }
        }

        public MessageFilterValueFormatting FromFormatting { get; set; }

        public MessageFilterValueFormatting ToFormatting { get; set; }

        public Conjunctions Conjunction { get; set; }

        public bool IsConjunctionVisible
        {
            get
            {
                return isConjunctionVisible;
            }
            set
            {
                if (isConjunctionVisible != value)
                {
                    isConjunctionVisible = value;
                    if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsConjunctionVisible"));

                }

            }
        }

        /// <summary>
        /// Sets IsConjunctionVisible on each entry: a criterion at the start of the list or
        /// directly after a FilterGroup hides its conjunction, while groups and criteria that
        /// follow another criterion show it. For example [A, B, group, C] gives A hidden, B shown,
        /// group shown, C hidden.
        /// </summary>
        public static void ShowHideConditionalConjunctions(IList<MessageFilter> messageFilters)
        {
            // Starts true so the first entry is treated as if it followed a group.
            bool lastLineCheck = true;
            for (int i = 0; i < messageFilters.Count; i++)
            {
                if (lastLineCheck)
                {
                    // If the last line checked is true, and this line is not a group, then do not show the conjunction.
                    if (!(messageFilters[i] is FilterGroup)) messageFilters[i].IsConjunctionVisible = false;
                    else // Otherersiwe show it.
                        messageFilters[i].IsConjunctionVisible = true;
                }
                else   // The last line check was not true, so show the conjunction on this line.
                    messageFilters[i].IsConjunctionVisible = true;


                if (messageFilters[i] is FilterGroup) lastLineCheck = true;
                else lastLineCheck = false;
            }
        }

        [JsonIgnore]
        public PathSplitter PathSplitter
        {
            get
            {
                // Parses Path only; ToPath is never parsed here.
                if (pathSplitter == null)
                {
                    pathSplitter = new PathSplitter(this.Path);
                }
                return pathSplitter;
            }
        }


        [DefaultValue(true)]
        public bool IncludesRepeatFields { get => includesRepeatFields; set => includesRepeatFields = value; }


        /// <summary>
        /// The value to check against
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Checks if the input contains a variable using the structured ${...} format. 
        /// </summary>
        /// <param name="input">The input string to check for a variable</param>
        /// <returns>True if the input contains a variable, otherwise false</returns>
        public static bool ContainsVariable(string input)
        {
           
            // Finds the first "${" and then looks for '}' only from that point on, so "a${x}"
            // returns true while "}${x" returns false; the text between the braces is not checked,
            // so "${}" also counts.
            var span = input.AsSpan();
            int startIndex = span.IndexOf("${");
            if (startIndex == -1)
                return false;

            int endIndex = span[startIndex..].IndexOf('}');
            return endIndex != -1;  // Returns true if both ${ and } were found
        }

        public bool JustReceived { get; set; }

        // Tracks the state of the NOT checkbox
        public bool Not { get; set; }

        public string NotString
        {
            get
            {
                if (Not == true) return "not";
                else return "is";
            }
            set
            {
                // Only the exact lowercase text "not" sets Not; "is", "NOT" or any other text
                // clears it.
                Not = value.ToString() == "not" ? true : false;
            }
        }

        /// <summary>
        /// Starts true, matching the [DefaultValue(true)] on IncludesRepeatFields.
        /// </summary>
        private bool includesRepeatFields = true;

        [DefaultValue(true)]
        public bool IsValid {
            get
            {
                return isValid;
            }
            set
            {
                isValid = value;
                // Raised on every assignment, even when the value is unchanged, unlike
                // IsConjunctionVisible which raises only on a change.
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("IsValid"));
            }
        }

        private bool isValid = true;

        [NonSerialized]
        public DravaZo.Dialogs.IActivityHost ActivityHost;
        
        /// <summary>
        /// Used to determinng is a filter is valid, e.g. a path is valid of a path within a HL7 message.
        /// </summary>
        public virtual void Validate()
        {
            // With the cache reset, the PathSplitter getter reparses the current Path, so the
            // check reflects the latest text.
            pathSplitter=null; // Make sure the path splitter to null so it's validated.
            // Only text-with-variables and HL7 v2 source types get a path check; for any other
            // type IsValid keeps whatever value it had.
            if (fromType == MessageTypes.TextWithVariables || fromType == MessageTypes.HL7V2Path || fromType == MessageTypes.HL7V2)
            {
                this.IsValid = PathSplitter.IsValid;
            }


        }

        /// <summary>
        /// Idenes it the filter comparision uses a the 'To' value and not just the from value.
        /// </summary>
        /// <returns></returns>
        public virtual bool ComparerUsesValue()
        {
                // With false, Process does not resolve ToPath and trace entries leave
                // ComparisonValue empty; subclasses return true for comparers that read Value.
                return false;
         }


       
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        internal string GetResultText()
        {
            return NotString + " " + CriteriaText;
        }

        public MessageFilter Clone()
        {
            // Shallow copy: the clone shares the formatting objects, the namespace dictionaries,
            // the cached PathSplitter and the object in Value, and it copies the PropertyChanged
            // delegate list, so existing subscribers also receive the clone's notifications.
            return (MessageFilter)this.MemberwiseClone();
        }

        /// <summary>
        /// Evaluates criteria left to right. orResult holds the running result of the current
        /// block; an OR criterion starts a new alternative, an AND criterion is evaluated only
        /// while the running result is not false, and a FilterGroup closes the block. An OR group
        /// returns true at once if its block passed, while an AND group whose block ended false
        /// marks the chain failed until a later OR group resets it. Example: A true, B (AND) false,
        /// C (OR) true gives true, because C is evaluated after B set orResult to false.
        /// </summary>
        public static bool EvaluateConditions(WorkflowInstance workflowInstance, List<MessageFilter> filters)
        {
            // A null or empty list counts as not met rather than as vacuously true.
            if (filters == null || filters.Count == 0)
            {
                return false;
            }

            // Null means nothing has been evaluated in the current block yet, so the first
            // criterion after a group is evaluated whatever its conjunction.
            bool? orResult = null;  // Initialize outside the loop
            // Cleared by an AND group whose block ended false; while it is false every criterion
            // is skipped, until an OR group sets it back to true.
            bool andBlockValid = true;
            // Set when an OR criterion finds the running result already true, so the rest of the
            // block is skipped without evaluation.
            bool orLevelMet = false;
            for (int index = 0; index < filters.Count; index++)
            {
                var filter = filters[index];

                if (filter is FilterGroup group)
                {
                    // Groups are logged as separators and are never passed to Compare.
                    RecordTraceConditionCheck(workflowInstance, index, filter, false, null, "Group separator");
                    // End of a group: aggregate results and reset for the next group
                    if (group.Conjunction == Conjunctions.Or)
                    {
                        // A null orResult here, as in an empty block, does not return true; that
                        // block is simply dropped.
                        if (andBlockValid && orResult == true)
                        {
                            RecordRemainingTraceConditionChecks(workflowInstance, filters, index + 1, "Not evaluated because an earlier OR group already met the condition");
                            return true;
                        }

                        // The block after an OR group starts fresh, even if an earlier AND group
                        // failed.
                        andBlockValid = true;
                    }
                    else if (orResult == false) // If previous result was false, the group fails
                        andBlockValid = false;

                    orResult = null;  // Reset result for the next group
                    orLevelMet = false;
                }
                else
                {
                    // Once an OR alternative has succeeded, every remaining criterion of the block
                    // is logged as skipped.
                    if (orLevelMet)
                    {
                        RecordTraceConditionCheck(workflowInstance, index, filter, false, null, "Not evaluated because an earlier OR criterion met the condition");
                        continue;
                    }

                    // For an OR criterion after an evaluated one, a true running result
                    // short-circuits the block; a false one is set to true only so the check below
                    // lets this criterion run, and its own result then overwrites it.
                    if (filter.Conjunction == Conjunctions.Or && orResult.HasValue)
                    {
                        if (orResult.Value)
                        {
                            orLevelMet = true;
                            RecordTraceConditionCheck(workflowInstance, index, filter, false, null, "Not evaluated because an earlier OR criterion met the condition");
                            continue;
                        }

                        orResult = true;
                    }

                    // An AND criterion that follows a false running result is skipped, and the
                    // result stays false.
                    if (andBlockValid && orResult != false)
                    {
                        try
                        {
                            // Process returns the negation of Compare, so negating it again stores
                            // the Compare result itself.
                            orResult = !filter.Process(workflowInstance);
                            RecordTraceConditionCheck(workflowInstance, index, filter, true, orResult, string.Empty);
                        }
                        catch (Exception exception)
                        {
                            string failureKind = string.Empty;
                            Guid failureSettingId = Guid.Empty;
                            // Failure classification runs only while trace provenance is captured,
                            // because its output is used only in the trace entry.
                            if (workflowInstance?.IsCapturingTraceProvenance == true)
                                IdentifyTraceConditionFailure(workflowInstance, filter, exception, out failureKind, out failureSettingId);

                            RecordTraceConditionCheck(workflowInstance, index, filter, true, null, exception.Message, failureKind, failureSettingId);
                            // Rethrowing ends the whole evaluation, so later criteria get no trace
                            // entry.
                            throw;
                        }
                    }
                    else
                        RecordTraceConditionCheck(workflowInstance, index, filter, false, null, "Not evaluated because an earlier AND criterion did not meet the condition");
                }
            }

            // Criteria after the last group decide the outcome; a list that ends in a group has a
            // null orResult here and yields false unless an OR group already returned true.
            return andBlockValid && orResult == true; // Final decision based on the last evaluated result
        }

        /// <summary>
        /// Adds a not-evaluated entry for each filter from startIndex on, so the trace still lists
        /// every criterion after an early return.
        /// </summary>
        private static void RecordRemainingTraceConditionChecks(WorkflowInstance workflowInstance, IReadOnlyList<MessageFilter> filters, int startIndex, string detail)
        {
            if (workflowInstance?.IsCapturingTraceProvenance != true)
                return;

            for (int index = startIndex; index < filters.Count; index++)
            {
                var filter = filters[index];
                RecordTraceConditionCheck(
                    workflowInstance,
                    index,
                    filter,
                    false,
                    null,
                    filter is FilterGroup ? "Group separator" : detail);
            }
        }

        /// <summary>
        /// Builds one trace row for a filter and does nothing unless the instance captures trace
        /// provenance. For evaluated criteria it resolves the source value again, and the
        /// comparison value when ComparerUsesValue is true, so the recorded values reflect the
        /// state after Process ran.
        /// </summary>
        private static void RecordTraceConditionCheck(WorkflowInstance workflowInstance, int index, MessageFilter filter, bool evaluated, bool? result, string detail, string failureKind = "", Guid failureSettingId = default)
        {
            if (workflowInstance?.IsCapturingTraceProvenance != true || filter == null)
                return;

            var sourceValue = string.Empty;
            var comparisonValue = string.Empty;
            var detailBuilder = detail ?? string.Empty;

            if (evaluated)
            {
                try
                {
                    sourceValue = filter.GetTheFromValue(workflowInstance) ?? string.Empty;
                    if (filter.ComparerUsesValue())
                        comparisonValue = filter.GetTheToValue(workflowInstance) ?? string.Empty;
                }
                catch (Exception exception)
                {
                    // Errors while resolving values are appended to the detail instead of thrown,
                    // so a failing lookup does not interrupt tracing.
                    detailBuilder = string.IsNullOrWhiteSpace(detailBuilder)
                        ? "Value capture unavailable: " + exception.Message
                        : detailBuilder + "; Value capture unavailable: " + exception.Message;
                }
            }

            string label;
            try
            {
                // Joins Path with the "is" or "not" plus criteria text, leaving out blank parts;
                // an empty Path gives just the result text.
                label = filter is FilterGroup ? "Group separator" : string.Join(" ", new[] { filter.Path, filter.GetResultText() }.Where(value => !string.IsNullOrWhiteSpace(value)));
            }
            catch
            {
                // If building the text throws, the label falls back to Path, or to "Condition"
                // when Path is blank.
                label = string.IsNullOrWhiteSpace(filter.Path) ? "Condition" : filter.Path;
            }

            workflowInstance.RecordTraceConditionCheck(new IntegrationHost.Types.WorkflowTraceConditionCheck
            {
                Index = index,
                Kind = filter is FilterGroup ? "group" : "criterion",
                Label = label,
                Conjunction = filter.Conjunction.ToString(),
                Evaluated = evaluated,
                Result = result,
                SourcePath = filter.Path ?? string.Empty,
                SourceValue = sourceValue,
                ComparisonPath = filter.ToPath ?? string.Empty,
                ComparisonValue = comparisonValue,
                FailureKind = failureKind ?? string.Empty,
                FailureSettingId = failureSettingId,
                Detail = detailBuilder
            });
        }

        /// <summary>
        /// Classifies a failure only for an ArgumentException whose ParamName is exactly
        /// "settingId". It blames the source side first, then the comparison side if that side
        /// reads a message, and leaves both outputs empty when the side reads variables or its
        /// activity is present.
        /// </summary>
        private static void IdentifyTraceConditionFailure(WorkflowInstance workflowInstance, MessageFilter filter, Exception exception, out string failureKind, out Guid failureSettingId)
        {
            failureKind = string.Empty;
            failureSettingId = Guid.Empty;

            var argumentException = exception as ArgumentException;
            if (workflowInstance == null || filter == null || argumentException == null || !string.Equals(argumentException.ParamName, "settingId", StringComparison.Ordinal))
                return;

            if (filter.FromDirection != MessageSourceDirection.variable && ActivityInstanceIsUnavailable(workflowInstance, filter.FromSetting))
            {
                failureKind = "source-activity-instance-unavailable";
                failureSettingId = filter.FromSetting;
                return;
            }

            if (filter.ComparerUsesValue() && filter.ToDirection != MessageSourceDirection.variable && ActivityInstanceIsUnavailable(workflowInstance, filter.ToSetting))
            {
                failureKind = "comparison-activity-instance-unavailable";
                failureSettingId = filter.ToSetting;
            }
        }

        /// <summary>
        /// True when the instance has no activity list or none of its non-null activities has the
        /// given Id.
        /// </summary>
        private static bool ActivityInstanceIsUnavailable(WorkflowInstance workflowInstance, Guid settingId)
        {
            return workflowInstance.Activities == null || !workflowInstance.Activities.Any(activity => activity != null && activity.Id == settingId);
        }



        public Dictionary<string, string> FromNamespaces
        {
            get; set;
        }

        private Guid fromSetting;

        public Guid FromSetting
        {
            get
            {
                return fromSetting;
            }
            set
            {
                fromSetting = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("FromSetting"));

            }
        }

        /// <summary>
        /// Defaults to text with variables, one of the types whose path Validate checks.
        /// </summary>
        private MessageTypes fromType = MessageTypes.TextWithVariables;

        [DefaultValue(MessageTypes.TextWithVariables)]

        public MessageTypes FromType
        {
            get
            {
                return fromType;
            }
            set
            {
                fromType = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("FromType"));

            }
        }

        private MessageSourceDirection fromDirection = MessageSourceDirection.variable;

        [DefaultValue(MessageSourceDirection.variable)]
        public MessageSourceDirection FromDirection
        {
            get
            {
                return fromDirection;
            }
            set
            {
                fromDirection = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("FromDirection"));

            }
        }

       
        public Dictionary<string, string> ToNamespaces { get; set; }

         private Guid toSetting;

    public Guid ToSetting
        {
        get
        {
            return toSetting;
        }
        set
        {
            toSetting = value;
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("ToSetting"));

        }
    }

  
        /// <summary>
        /// Unlike fromType it has no initializer, so it starts at the enum's zero value.
        /// </summary>
        private MessageTypes toType;

        public MessageTypes ToType
        {
            get
            {
                return toType;
            }
            set
            {
                toType = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("ToType"));

            }
        }

        private MessageSourceDirection toDirection = MessageSourceDirection.variable;

        [DefaultValue(MessageSourceDirection.variable)]

        public MessageSourceDirection ToDirection
        {
            get
            {
                return toDirection;
            }
            set
            {
                toDirection = value;
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("ToDirection"));

            }
        }


        /// <summary>
        /// Returns the negation of Compare on the resolved source text, so true means the criterion
        /// did not match; EvaluateConditions negates it back.
        /// </summary>
        public virtual bool Process(WorkflowInstance workflowInstance)
        {
            string textFrom, textTo;

                textFrom = GetTheFromValue(workflowInstance);

            if (this.ComparerUsesValue())
            {
                // Moves a literal Value into ToPath as variable text, which happens once because
                // ToPath is then set, so later runs resolve it like any comparison path; the
                // ToPath setter also drops the cached PathSplitter.
                if (ToPath == null && Value != null)
                {
                    ToPath = Value.ToString();
                    ToDirection = MessageSourceDirection.variable;
                    ToType = MessageTypes.TextWithVariables;
                    Value = null;
                }
                // Value is overwritten with the resolved comparison text, which Compare reads
                // through StringValue, and it stays set after the call.
                Value = GetTheToValue(workflowInstance);
             }


            return !this.Compare(textFrom);
              
        }


        public virtual string GetTheFromValue(WorkflowInstance workflowInstance)
        {
            var path = GetTheValue(workflowInstance, this.Path, FromSetting, FromDirection, FromNamespaces);
            // Formatting applies only to message sources; variable text is returned as
            // ProcessVariables produced it.
            if (this.FromDirection!= MessageSourceDirection.variable && this.FromFormatting != null)
                path = DravaZo.Functions.Variable.ProcessFormat(path, FromFormatting);
            return path;
        }

        public virtual string GetTheToValue(WorkflowInstance workflowInstance)
        {
            var path = GetTheValue(workflowInstance, this.ToPath, ToSetting, ToDirection, ToNamespaces);
            // Same rule as the source side: ToFormatting is applied only when the comparison value
            // comes from a message.
            if (this.ToDirection != MessageSourceDirection.variable && this.ToFormatting != null)
                path = DravaZo.Functions.Variable.ProcessFormat(path, ToFormatting);
            return path;
        }

        /// <summary>
        /// For the variable direction, path is text whose variables are expanded; otherwise the
        /// message found by setting and direction is read at path, and a missing message yields an
        /// empty string.
        /// </summary>
        public static string GetTheValue(WorkflowInstance workflowInstance, string path, Guid setting, MessageSourceDirection direction, Dictionary<string, string> namespaces)
        {
            
            string text = "";
            if (direction == MessageSourceDirection.variable)
            {
                text = workflowInstance.ProcessVariables(path);
            }
            else
            {

                var message = workflowInstance.GetMessage(setting,direction);
             
                if (message!=null)
                {
                    // For XML messages a namespace manager is built from namespaces before
                    // GetValueAtPath runs, so prefixes in the path can be mapped.
                    Functions.XMLMessage doc = message as Functions.XMLMessage;
                    if (doc != null)
                    {
                        doc.CreateNamespaceManager(namespaces);
                    }
                    text = message.GetValueAtPath(path);
                }
            }


            return text;
        }

    }

    /// <summary>
    /// Separator between blocks in a filter list: EvaluateConditions reads only its Conjunction and
    /// never calls Compare, and its criteria text is that conjunction's description.
    /// </summary>
    [Serializable]
    public class FilterGroup : MessageFilter
    {
        #region Display Text
        [DravaZo.Integrations.AiIgnoreAttribute]
        public override string CriteriaText
        {
            get
            {
                return Conjunction.GetEnumDescription();
            }
        }
        #endregion

        public override bool Compare(BasePart part) { return true; }
        public override bool Compare(string valueText) { return true; }
    }

    /// <summary>
    /// Compares the resolved source text with StringValue using the chosen Comparer,
    /// case-insensitively under the invariant culture unless CaseSensitive is set.
    /// </summary>
    [Serializable]
    /// <summary>
    /// This class defines a the settings used to filter a an HL7 message
    /// </summary>
    public class StringMessageFilter : MessageFilter
    {

        #region Display Text
        [DravaZo.Integrations.AiIgnoreAttribute]
        public override string CriteriaText
        {
            get
            {
                // Comparers without a value get fixed phrases; the others show the description
                // plus at most 20 characters of StringValue, so a 25-character value shows its
                // first 20 followed by "...".
                string r = Comparer.GetEnumDescription();
                if (Comparer == StringMessageFilterComparers.Empty) return "empty";
                else if (Comparer == StringMessageFilterComparers.InMessage) return "in messsage";
                else if (Comparer == StringMessageFilterComparers.InDataTable) return "in data table";
                else if (Comparer == StringMessageFilterComparers.IsTitleCase) return "in Title Case";
                else if (Comparer == StringMessageFilterComparers.IsUpperCase) return "in UPPERCASE";
                else if (Comparer == StringMessageFilterComparers.IsLowerCase) return "in lowercase";
                else return r + " " + StringValue.Substring(0, Math.Min(20, StringValue.Length)) + (StringValue.Length > 20 ? "..." : "");
            }
        }

        /// <summary>
        /// Cached split of StringValue for InList, rebuilt only when StringValue differs from
        /// inListCurrentValue.
        /// </summary>
        private string[] inListItems;
        private string inListCurrentValue;

        public override void Validate()
        {
            // Reset first because the base assigns IsValid only for path-based source types;
            // without this the previous result would persist.
            IsValid = true;

            base.Validate();
            bool result = IsValid;
            if (result)
            {

                // Length comparers need an integer because Compare parses Value with int.Parse, so
                // "10" passes and "ten" fails.
                if (Comparer == StringMessageFilterComparers.LengthGreaterThan || Comparer == StringMessageFilterComparers.LengthLessThan)
                {
                    int checkValue = -1;
                    bool ok = int.TryParse(StringValue, out checkValue);
                    if (!ok)
                    {
                        result = false;
                    }
                }
            }
            // Assigned only on a change because the IsValid setter raises PropertyChanged on every
            // write.
            if (IsValid != result) IsValid = result;
        }


        #endregion

        /// <summary>
        /// The conjunction name is prefixed only when visible, so with Or visible and Comparer
        /// Empty the text is "Or ", then Path, then " empty".
        /// </summary>
        public override string ToString()
        {
            return (IsConjunctionVisible ? Enum.GetName(typeof(Conjunctions), Conjunction) + " " : "") + Path + " " + CriteriaText;
        }

        /// <summary>
        /// Defines how the valus should be compared
        /// </summary>
        public StringMessageFilterComparers Comparer { get; set; }

        /// <summary>
        /// Only these seven comparers read Value; for the others ToPath is not resolved, and
        /// InDataTable uses ToPath directly as a table name.
        /// </summary>
        public override bool ComparerUsesValue()
        {
            switch (Comparer)
            {

                case StringMessageFilterComparers.Equals:
                case StringMessageFilterComparers.Contains:
                case StringMessageFilterComparers.StartsWith:
                case StringMessageFilterComparers.EndsWith:
                case StringMessageFilterComparers.LengthGreaterThan:
                case StringMessageFilterComparers.LengthLessThan:
                case StringMessageFilterComparers.InList:
                    return true;
            }

            return false;


        }




        /// <summary>
        /// Is the comparision case sensitive?
        /// </summary>
        public bool CaseSensitive { get; set; }

        public override bool Compare(BasePart part)
        {
            if (part == null)
            {
                // A missing part can match only for InMessage, through Helpers.Invert with Not;
                // every other comparer returns false whatever Not says.
                if (Comparer == StringMessageFilterComparers.InMessage) return Helpers.Invert(false, this.Not);
                return false;
            }
            return Compare(part.Text, part);
        }

        public override bool Compare(string valueText)
        {
            // null values will return false unless the filter is an "In Message" filter
            if (valueText == null)
            {
                if (Comparer == StringMessageFilterComparers.InMessage) return Helpers.Invert(false, this.Not);
                return false;
            }
            return Compare(valueText, null);
        }


        private bool Compare(string valueText, BasePart part)
        {
            // InMessage succeeds as soon as any text is present; the text itself is not inspected.
            if (Comparer == StringMessageFilterComparers.InMessage)
                return Helpers.Invert(true, this.Not);

            string messageValue = valueText;
            // Case-insensitive with the invariant culture by default, so "abc" equals "ABC".
            StringComparison comparison = StringComparison.InvariantCultureIgnoreCase;
            if (this.CaseSensitive)
                comparison = StringComparison.InvariantCulture;



            // Text that still holds a ${...} pattern returns false before Not is applied,
            // whichever comparer is set.
            if (ContainsVariable(messageValue))
            {
                return false;
            }
            switch (this.Comparer)
            {

                case StringMessageFilterComparers.Equals:
                    return Helpers.Invert(StringValue.Equals(messageValue.ToString(), comparison), this.Not);

                case StringMessageFilterComparers.Contains:
                    // String.Contains(string) is ordinal, so the case-sensitive branch ignores
                    // culture, while the other branch uses the invariant CompareInfo with
                    // IgnoreCase.
                    if (CaseSensitive)
                        return Helpers.Invert(messageValue.ToString().Contains(StringValue), this.Not);
                    else
                        return Helpers.Invert((CultureInfo.InvariantCulture.CompareInfo.IndexOf(messageValue.ToString(), StringValue, CompareOptions.IgnoreCase) >= 0), this.Not);
                case StringMessageFilterComparers.StartsWith:
                    return Helpers.Invert(messageValue.ToString().StartsWith(StringValue, comparison), this.Not);

                case StringMessageFilterComparers.EndsWith:
                    return Helpers.Invert(messageValue.ToString().EndsWith(StringValue, comparison), this.Not);

                // Whitespace-only text counts as empty.
                case StringMessageFilterComparers.Empty:
                    return Helpers.Invert(String.IsNullOrWhiteSpace(messageValue.ToString()), this.Not);

                case StringMessageFilterComparers.InDataTable:
                    // Both lookup paths below run only after this call returns.
                    Execution.WorkflowTraceRuntimePolicyContext.RejectExternalAccess("data tables");
                    // Without a part, ToPath names the table and must be set.
                    if (part == null)
                    {
                        if (String.IsNullOrEmpty(ToPath)) throw new Exception("Sorry, filters checking if the value is in a datatable are not allowed in a workflow.");
                        return Helpers.Invert(DataTables.DataTables.Instance.ContainsRow(ToPath, messageValue.ToString()), this.Not);
                    }

                    // No table on the part, empty text, or text made of just two double quotes
                    // gives false without applying Not.
                    if (part.HasDataTable == false || messageValue.ToString() == "" || messageValue.ToString() == "\"\"") { return false; }

                    bool found = false;
                    var dataTable = part.GetCurrentDataTable;
                    if (dataTable != null && dataTable.Items.Count > 0)
                    {

                        foreach (var i in part.GetCurrentDataTable.Items)
                        {
                            if (i.Key.Equals(messageValue.ToString(), comparison))
                            {
                                found = true;
                                break;
                            }

                        }
                    }
                    else return false;
                    // Keys use the same case rule as the other comparers; an empty or missing
                    // table already returned false above, also without Not.
                    return Helpers.Invert(found, this.Not);

                // Value is parsed on every call, and a null Value counts as 0; for example "hello"
                // with Value "3" gives 5 > 3, which is true.
                case StringMessageFilterComparers.LengthGreaterThan:
                    return Helpers.Invert(messageValue.ToString().Length > (Value != null ? int.Parse(Value.ToString()) : 0), this.Not);

                case StringMessageFilterComparers.LengthLessThan:
                    return Helpers.Invert(messageValue.ToString().Length < (Value != null ? int.Parse(Value.ToString()) : 0), this.Not);

                case StringMessageFilterComparers.IsTitleCase:
                    // Blank text returns false for the case checks, without applying Not.
                    if (String.IsNullOrWhiteSpace(messageValue)) return false;
                    return Helpers.Invert(Helpers.IsTitleCase(messageValue.ToString()), this.Not);

                case StringMessageFilterComparers.IsUpperCase:
                    if (String.IsNullOrWhiteSpace(messageValue)) return false;
                    return Helpers.Invert(Helpers.IsUpperCase(messageValue.ToString()), this.Not);

                case StringMessageFilterComparers.IsLowerCase:
                    if (String.IsNullOrWhiteSpace(messageValue)) return false;
                    return Helpers.Invert(Helpers.IsLowerCase(messageValue.ToString()), this.Not);

                case StringMessageFilterComparers.InList:
                    if (inListCurrentValue != StringValue)
                    {
                        // Split on commas without trimming, so "a, b" yields "a" and " b", and the
                        // text "b" does not match.
                        inListItems = StringValue.Split(',');

                        inListCurrentValue = StringValue;
                    }
                    if (inListItems == null || inListItems.Length == 0) return false;
                    return Helpers.Invert(inListItems.Any(x => x.Equals(messageValue.ToString(), comparison)), this.Not);

            }

            // A comparer not handled above yields true, without applying Not.
            return true;
        }

        /// <summary>
        /// Value's text, or empty when Value is null; after Process it holds the resolved
        /// comparison text.
        /// </summary>
        public string StringValue { get { if (Value != null) return Value.ToString(); return ""; } }
    }




}
