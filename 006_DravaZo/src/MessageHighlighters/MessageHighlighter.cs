/*
 * Describes a highlight rule that pairs a color name with a message filter, a path and optional
 * user text, and builds display strings from them; Json.NET stores the path through a custom
 * converter and skips the derived menu name.
 */
using DravaZo.MessageFilters;
using Newtonsoft.Json;
using System;

namespace DravaZo.MessageHighlighters
{
    [Serializable()]
    public class MessageHighlighter
    {
        public Message Highlight(Message message)
        {
            message.GetPart(Path);
            return message;
        }

        public string GetResultText()
        {
            // With ColorName "Red", filter text "X" and UserText "note" this yields "Red when X.
            // note"; blank UserText adds nothing.
            return ColorName + " when " + MessageFilter.GetResultText() + (string.IsNullOrWhiteSpace(UserText) ? "" : ".  " + UserText);
        }

        [JsonConverter(typeof(PathSplitterConverter))]
        public PathSplitter Path { get; set; }

        public string ColorName { get; set; }
        public MessageFilter MessageFilter { get; set; }

        [JsonIgnore]
        public string MenuName
        {
            get
            {
                return ColorName + " Where";
            }
        }

        public bool InvalidatesMessage { get; set; }

        public override string ToString()
        {
            // A null Path gives an empty path part rather than throwing.
            return "set " + Path?.ToString() + " \"" + ColorName + "\"";
        }
        public string UserText { get; set; }

        public MessageHighlighter Clone()
        {
            // The filter and path are rebuilt rather than shared, so Path and MessageFilter must
            // be non-null here.
            return new MessageHighlighter
            {
                ColorName = this.ColorName,
                InvalidatesMessage = this.InvalidatesMessage,
                MessageFilter = this.MessageFilter.Clone(),
                Path = new PathSplitter(this.Path.ToString()),
                UserText = this.UserText,
            };
        }
    }
}
