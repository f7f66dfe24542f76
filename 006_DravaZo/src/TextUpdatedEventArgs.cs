/*
 * Holds the length a part's text had before it was changed.
 */
namespace DravaZo
{
    public class TextUpdatedEventArgs
    {
        public int OldLength { get; set; }
    }
}
