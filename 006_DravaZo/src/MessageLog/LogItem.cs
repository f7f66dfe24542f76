/*
 * Holds the log record of one processed message: source and response text, status, start and
 * completion times, variables, per-activity entries and an error. Only the stored members are
 * serialized, and the other properties build display text from them, treating DateTime.MinValue as
 * an unset time.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.MessageLog
{
    /// <summary>
    /// Opt-in serialization writes only members marked [JsonProperty], so StatusText, the date
    /// strings, the tooltips and Duration are left out of the JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class LogItem: ILogItem
    {
        public LogItem()
        {
            // Activities starts empty so entries can be added without a null check, while
            // Variables has no default and stays null until it is assigned.
            Activities = new Dictionary<Guid, ActivityLogItem>();
        }
        [JsonProperty]
        public string SourceMessage { get; set; }
        [JsonProperty]
        public string ResponseMessage { get; set; }
        [JsonProperty]
        public Guid Id { get; set; }

        [JsonProperty]
        public LogItemStatus Status { get; set; }
        public string StatusText
        {
            get
            {
                // Enum.GetName returns null when Status holds a value that LogItemStatus does not
                // define.
                return Enum.GetName(typeof(LogItemStatus), Status);
            }
        }
        [JsonProperty]
        public DateTime StartDate { get; set; }
        public string StartDateString
        {
            get
            {
                if (StartDate == DateTime.MinValue)
                {
                    return "---- -- --";
                }
                else
                {
                    // Times after today's midnight show only the clock time, and earlier ones use
                    // the current culture's general short date and time pattern.
                    if (StartDate > DateTime.Today)
                    {
                        return string.Format("{0:HH:mm:ss}", StartDate);
                    }
                    else
                    {
                        return string.Format("{0:g}", StartDate);
                    }
                }
            }
        }
        public string StartDateTooltip
        {
            get
            {
                if (StartDate == DateTime.MinValue)
                {
                    return "Even I don't know when this was sent :(";
                }
                return "Started processing message " + Helpers.GetTimeAgo(StartDate);
            }
        }
        [JsonProperty]
        public DateTime CompletedDate { get; set; }
        public string CompletedDateString
        {
            get
            {
                if (CompletedDate == DateTime.MinValue)
                {
                    return "---- -- --";
                }
                else
                {
                    if (CompletedDate > DateTime.Today)
                    {
                        return string.Format("{0:HH:mm:ss}", CompletedDate);
                    }
                    else
                    {
                        return string.Format("{0:g}", CompletedDate);
                    }
                }
            }
        }
        public string CompletedDateTooltip
        {
            get
            {
                if (CompletedDate == DateTime.MinValue)
                {
                    return "Not completed yet.  Try clicking refresh to see if it's completed now.";
                }
                return "Completed processing message " + Helpers.GetTimeAgo(CompletedDate);
            }
        }

        public string Duration
        {
            get
            {
                // An empty string covers an unset start or completion time, and a completion
                // earlier than the start.
                if (CompletedDate == DateTime.MinValue || StartDate == DateTime.MinValue || CompletedDate<StartDate)
                {
                    return "";
                }
                // A tick is 100 ns, so dividing by 10000 gives whole milliseconds; for example,
                // 1.5 s is 15,000,000 ticks and shows as 1500ms.
                return string.Format("{0:g}ms", ((CompletedDate-StartDate).Ticks) / 10000);
            }
        }
        [JsonProperty]
        public List<Variable> Variables { get; set; }
        [JsonProperty]
        public Dictionary<Guid, ActivityLogItem> Activities { get; set; }
        [JsonProperty]
        public string ErrorMessage { get; set; }
        [JsonProperty]
        public int Instance { get; set; }
    }
}
