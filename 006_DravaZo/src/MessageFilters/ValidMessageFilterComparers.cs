using System.ComponentModel;

namespace DravaZo.MessageFilters
{
	/// <summary>
	/// Determines whether the message is a valid formatted message
	/// </summary>
	public enum ValidMessageFilterComparers
	{
        /// <summary>
        /// Returns true if the message is valid
        /// </summary>
        [Description("message is valid")]
        Valid,
        /// <summary>
        /// Returns true if the message is not valid
        /// </summary>
        [Description("message is invalid")]
        Invalid
    }
}
