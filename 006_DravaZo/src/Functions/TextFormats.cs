/*
 * Text case options; None is first and so the default.
 */
namespace DravaZo.Functions
{
    public enum TextFormats
    {
        None,
        LowerCase,
        UpperCase,
        TitleCase,
        McNameCase
    }
}
