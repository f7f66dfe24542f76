namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Where an editor sending behaviour takes the messages it sends from.
    /// </summary>
    public interface ISourceProviderSetting : ISetting
    {
    }
}
