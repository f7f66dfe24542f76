namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// A step of a workflow after the receiver: it has filters, transformers and can be disabled.
    /// </summary>
    public interface IActivitySetting : ISetting, ISettingWithFilters, ISettingWithTransformers, ISettingCanBeDisabled
    {
    }
}
