namespace DravaZo.Functions.Settings
{
    /// <summary>
    /// A setting that defines a message type.
    /// </summary>
    public interface IMessageTypeSetting : ISetting
    {
    }
}
