/*
 * Adds an inbound message type and a received-message sample to the activity settings.
 */
using DravaZo.Functions;
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable()]
    public class ActivityWithInboundMessagesSetting : ActivitySetting
    {
        public MessageTypes MessageType { get; set; }
        public string ReceivedMessageTemplate { get; set; }
    }
}
