/*
 * Event delegate that carries the sender and message text.
 */
namespace DravaZo
{
    public delegate void RaiseMessageEventHandler(object sender, string text);
}
