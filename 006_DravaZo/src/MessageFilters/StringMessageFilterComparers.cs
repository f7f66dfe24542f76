using System.ComponentModel;

namespace DravaZo.MessageFilters
{
	/// <summary>
	/// How to compare a message field to a string
	/// </summary>
	public enum StringMessageFilterComparers
	{
        /// <summary>
        /// The same as
        /// </summary>
        [Description("equal to")]
        Equals,
        /// <summary>
        /// Contains the string
        /// </summary>
        [Description("containing")]
        Contains,
        /// <summary>
        /// Starts with the string
        /// </summary>
        [Description("starting with")]
        StartsWith,
        /// <summary>
        /// Ends with the string
        /// </summary>
        [Description("ending with")]
        EndsWith,
        /// <summary>
        /// Longer than the string
        /// </summary>
        [Description("longer than")]
        LengthGreaterThan,
        /// <summary>
        /// Shorter than the string
        /// </summary>
        [Description("shorter than")]
        LengthLessThan,
        /// <summary>
        /// The field is empty
        /// </summary>
        [Description("empty")]
        Empty,
        /// <summary>
        /// The message field contains the string value
        /// </summary>
        [Description("in message")]
        InMessage,
        /// <summary>
        /// The message field contains the string value, which is the result of a lookup value
        /// </summary>
        [Description("in data table")]
        InDataTable,
        /// <summary>
        /// The message field value is in Title Case
        /// </summary>
        [Description("in Title Case")]
        IsTitleCase,
        /// <summary>
        /// The message field value is in uppercase
        /// </summary>
        [Description("in UPPER case")]
        IsUpperCase,
        /// <summary>
        /// The message field value is lower case
        /// </summary>
        [Description("in lower case")]
        IsLowerCase,
        /// <summary>
        /// message field is in a list delimited by commas, semi colons, pipes, or spaces
        /// </summary>
        [Description("in list (csv)")]
        InList
	}
}
