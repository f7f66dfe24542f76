/*
 * Adds a display name to a log entry, taken from the setting whose id matches; the id's text is
 * used when function settings are absent or no setting matches.
 */
using DravaZo.Functions.Settings;
using Newtonsoft.Json;
using System;

namespace DravaZo.MessageLog
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class ActivityLogItem : LogItem
    {
        public string Name
        {
            get
            {
                if (SystemSettings.Instance.FunctionSettings == null)
                {
                    return Id.ToString();
                }
                ISetting? setting = Functions.FunctionHelpers.GetSettingById(Id);
                return setting != null ? setting.Name : Id.ToString();
            }
        }
    }
}
