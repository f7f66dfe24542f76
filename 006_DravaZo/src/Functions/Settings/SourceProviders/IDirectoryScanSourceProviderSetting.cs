namespace DravaZo.Functions.Settings.SourceProviders
{
    /// <summary>
    /// A source provider that reads the messages of the files in a directory.
    /// </summary>
    public interface IDirectoryScanSourceProviderSetting : ISourceProviderSetting, IDirectoryScanSetting
    {
    }
}
