/*
 * Where a value comes from; inbound is first and so the default.
 */
namespace DravaZo.Functions.Settings
{
    public enum MessageSourceDirection
    {
        inbound,
        outbound,
        variable
    }
}
