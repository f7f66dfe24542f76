/*
 * Line break choices; Unspecified is first and so the default.
 */
namespace DravaZo;

public enum LineSeperators
{
    Unspecified,
    cr,
    lf,
    crlf,
    crOrLf,
    lfExceptWithinQuotes,
    crExceptWithinQuotes
}
