/*
 * Button choices with explicit values; there is no member with value 2.
 */
namespace DravaZo.Functions;

public enum MyMessageBoxButton
{
    OK = 0,
    OKCancel = 1,
    YesNoCancel = 3,
    YesNo = 4
}
