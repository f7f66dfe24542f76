/*
 * Event delegate that carries the sender and error text.
 */
namespace DravaZo
{
    public delegate void RaiseErrorEventHandler(object sender, string text);
}
