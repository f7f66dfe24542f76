/*
 * Event delegate that passes the sender and TextUpdatedEventArgs.
 */
namespace DravaZo
{
    public delegate void TextUpdatedEventHandler( object sender, TextUpdatedEventArgs e );
}
