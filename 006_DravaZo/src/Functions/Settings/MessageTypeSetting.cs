/*
 * Base for message-type settings, and it reports the "Message Type" connection type.
 */
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public abstract class MessageTypeSetting : Setting, IMessageTypeSetting
    {
        public override string ConnectionTypeName
        {
            get
            {
                return "Message Type";
            }
        }
    }
}
