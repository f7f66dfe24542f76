namespace DravaZo.GlobalVariables
{
	/// <summary>
	/// Describes the intent for the Global Variable held in memory
	/// </summary>
	public enum GlobalVariablePurpose
	{
		/// <summary>
		/// This is reference text.
		/// </summary>
		Text,
		/// <summary>
		/// This is a potentially sensitive information. E.g. a Password
		/// </summary>
		Secret,
		/// <summary>
		/// This points to a connection string (which may also be secret).
		/// </summary>
		ConnectionString
	}
}
