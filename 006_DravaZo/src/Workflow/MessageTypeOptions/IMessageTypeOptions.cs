namespace DravaZo.Workflow.MessageTypeOptions
{
    /// <summary>
    /// Options of a workflow message type, saved with the setting that uses them.
    /// </summary>
    public interface IMessageTypeOptions : DravaZo.Integrations.MessageTypeOptions.IMessageTypeOptions { }
}
