/*
 * A named variable whose value is logged as text in the JSON log.
 */
using Newtonsoft.Json;
using System;

namespace DravaZo.MessageLog
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]

    public class Variable
    {
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public string Value { get; set; }
    }
}
