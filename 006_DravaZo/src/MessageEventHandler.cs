/*
 * Event delegate that carries the sender and a document manager message.
 */
namespace DravaZo
{
    public delegate void MessageEventHandler(object sender, IDocumentManagerMessage message);
}
