namespace DravaZo.Functions.Settings.SourceProviders
{
    /// <summary>
    /// Setting to describe a CurrentTabSourceProvider.
    /// </summary>
    public interface ICurrentTabSourceProviderSetting : ISourceProviderSetting, ISetting
    {
        /// <summary>
        /// Where to start reading from: The Current Item or the First Item
        /// </summary>
        StartLocation StartLocation { get; set; }
        /// <summary>
        /// Whether to reverse the order of the read
        /// </summary>
        bool ReverseOrder { get; set; }
    }

    /// <summary>
    /// Where to start reading from on this provider
    /// </summary>
    public enum StartLocation
    {
        /// <summary>
        /// The Current Item
        /// </summary>
        CurrentItem,
        /// <summary>
        /// The First Item
        /// </summary>
        FirstItem
    }
}
