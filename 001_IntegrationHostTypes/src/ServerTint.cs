/*
 * Lists colour tints numbered from one, each with a display label, so a zero value names no tint
 * and is not a defined member.
 */
using System.ComponentModel;

namespace IntegrationHost.Types
{
    public enum ServerTint
    {
        [Description("Blue")]
        Blue = 1,
        [Description("Teal")]
        Teal = 2,
        [Description("Green")]
        Green = 3,
        [Description("Gold / Yellow")]
        Gold = 4,
        [Description("Orange")]
        Orange = 5,
        [Description("Red")]
        Red = 6,
        [Description("Purple")]
        Purple = 7
    }
}
