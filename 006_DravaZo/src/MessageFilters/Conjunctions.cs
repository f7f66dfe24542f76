using System.ComponentModel;

namespace DravaZo.MessageFilters
{
	/// <summary>
	/// How to combine messageFilters
	/// </summary>
	public enum Conjunctions
	{
        /// <summary>
        /// Combine using and
        /// </summary>
        [Description("and")]
        And,
        /// <summary>
        /// Combine filters using or
        /// </summary>
        [Description("or")]
        Or
    }
}
