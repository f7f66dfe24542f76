/*
 * When a response is returned; UponArrival is first and so the default.
 */
namespace DravaZo.Functions.Settings
{
    public enum ReturnResponsePriority
    {
        UponArrival,
        AfterValidation,
        AfterAllProcessing,
    }
}
