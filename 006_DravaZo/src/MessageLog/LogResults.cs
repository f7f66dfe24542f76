/*
 * Carries a batch of log items along with two counts and whether variables are recorded per
 * activity, serialized as one JSON object.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DravaZo.MessageLog
{
    [JsonObject]
    public class LogResults
    {
        [JsonProperty]
        public IEnumerable<LogItem> LogItems { get; set; }
        [JsonProperty]
        public int ServerCount { get; set; }
        [JsonProperty]
        public int  Counter { get; set; }
        [JsonProperty]
        public bool RecordVariablesPerActivity { get; set; }
    }
}
