/*
 * Lists the kinds of workflow setting, from activities to client response destinations.
 */
namespace DravaZo.Extensions;

public enum SettingTypes
{
    Activity,
    Sender,
    Receiver,
    Filter,
    Transformer,
    MessageType,
    EditorSendingBehaviour,
    AutomaticSender,
    SourceProvider,
    ClientResponseDestination
}
