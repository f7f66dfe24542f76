namespace DravaZo.GlobalVariables
{
	/// <summary>
	/// Where to store the variable permanently
	/// </summary>
	public enum StorageLocations
	{
		/// <summary>
		/// Store in the file, with the option to whether to encrypt
		/// </summary>
		File,
		/// <summary>
		/// Store in the database configured for the integration host
		/// </summary>
		Database,
		/// <summary>
		/// Store in an Azure Key Vault.
		/// </summary>
		AzureVault
	}
}
