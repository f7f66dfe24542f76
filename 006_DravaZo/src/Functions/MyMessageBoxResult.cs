/*
 * None, OK and Cancel take 0 to 2, while Yes and No jump to 6 and 7.
 */
namespace DravaZo.Functions;

public enum MyMessageBoxResult
{
    None,
    OK,
    Cancel,
    Yes = 6,
    No = 7
}
