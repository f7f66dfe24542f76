/*
 * Setting that carries a message type and a matching options object for that type.
 */
using DravaZo.Workflow.MessageTypeOptions;

namespace DravaZo.Functions.Settings;

public interface IFunctionWithMessageSetting : ISetting
{
    DravaZo.Functions.MessageTypes MessageType { get; set; }

    IMessageTypeOptions MessageTypeOptions { get; set; }
}
