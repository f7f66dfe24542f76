namespace DravaZo.Functions.Settings.Receivers
{
    /// <summary>
    /// A receiver that reads the messages of the files in a directory.
    /// </summary>
    public interface IDirectoryScanReceiverSetting : IReceiverSetting, IDirectoryScanSetting, ISettingWithVariables, ISettingWithTransformers
    {
    }
}
