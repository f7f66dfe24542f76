using DravaZo.Integrations;
using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings.Senders
{
    /// <summary>
    /// A named value bound to a path of an activity's message or to text with variables. Used for database
    /// query parameters, HTTP headers and Service Bus application properties; the value can be formatted.
    /// </summary>
    [Serializable]
    public class DatabaseSettingParameter : IValueCanBeFormatted
    {
        public string Name { get; set; }

        /// <summary>
        /// A path in the message of FromSetting, or text with ${variables} when FromDirection is variable.
        /// </summary>
        public string Value { get; set; }

        public Guid FromSetting { get; set; }

        public MessageSourceDirection FromDirection { get; set; }

        [JsonIgnore]
        [AiIgnore]
        public int Start { get; set; }

        [JsonIgnore]
        [AiIgnore]
        public int End { get; set; }

        public Encodings Encoding { get; set; }

        public string Format { get; set; }

        [JsonIgnore]
        public bool hasFormat => !String.IsNullOrEmpty(Format);

        [JsonIgnore]
        [AiIgnore]
        public bool IsActivityBinding { get; set; }

        public TextFormats TextFormat { get; set; }

        public Truncation Truncation { get; set; }

        [DefaultValue(50)]
        public int TruncationLength { get; set; } = 50;

        public int PaddingLength { get; set; }

        public string Replace { get; set; }

        public string ReplaceWith { get; set; }

        public string Remove { get; set; }

        public string Lookup { get; set; }
    }
}
