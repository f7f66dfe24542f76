using DravaZo.Functions.Settings;

namespace DravaZo.Dialogs
{
    /// <summary>
    /// An activity whose message (inbound or outbound) a filter, transformer or activity can bind to.
    /// </summary>
    public class MessageSettingAndDirection
    {
        public MessageSettingAndDirection(ISetting setting, MessageSourceDirection direction)
        {
            Setting = setting;
            Direction = direction;
        }

        public ISetting Setting { get; }

        public MessageSourceDirection Direction { get; }
    }
}
