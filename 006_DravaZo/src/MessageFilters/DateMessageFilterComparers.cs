using System.ComponentModel;

namespace DravaZo.MessageFilters
{
	/// <summary>
	/// How to compare a message field to a date
	/// </summary>
	public enum DateMessageFilterComparers
	{
        /// <summary>
        /// The same as
        /// </summary>
        [Description("=")]
        Equals,
        /// <summary>
        /// Greater than
        /// </summary>
        [Description(">")]
        GreaterThan,
        /// <summary>
        /// Less than
        /// </summary>
		[Description("<")]
        LessThan,
        /// <summary>
        /// Greater than or equal to
        /// </summary>
		[Description(">=")]
        GreaterThanOrEqualTo,
        /// <summary>
        /// Less than or equal to
        /// </summary>
		[Description("<=")]
        LessThanOrEqualTo,
        /// <summary>
        /// The field is empty
        /// </summary>
        [Description("empty")]
        Empty,
        /// <summary>
        /// the seearch term is in the message
        /// </summary>
        [Description("in message")]
        InMessage,
        /// <summary>
        /// Not a valid date value
        /// </summary>
        [Description("invalid date")]
        InvalidDate
	}
}
