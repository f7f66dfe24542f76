/*
 * Truncation options; None is first and so the default.
 */
namespace DravaZo.Functions;

public enum Truncation
{
    None,
    Truncate,
    TruncateWithDotDotDot,
    Trim
}
