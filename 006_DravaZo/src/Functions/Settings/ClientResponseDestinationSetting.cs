/*
 * Base for settings that describe where a client response goes, and it reports the "Response
 * Destination" connection type.
 */
using System;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public abstract class ClientResponseDestinationSetting : Setting, IClientResponseDestinationSetting
    {
        public override string ConnectionTypeName
        {
            get
            {
                return "Response Destination";
            }
        }
    }
}
