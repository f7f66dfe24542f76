namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// Where a response received by the editor is passed on to.
    /// </summary>
    public interface IClientResponseDestinationSetting : ISetting
    {
    }
}
