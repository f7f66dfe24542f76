/*
 * Declares a field that keeps options and a path for each message type, along with its name and
 * display name. Options live in a dictionary keyed by MessageTypes, which the methods also read
 * and write.
 */
using System.Collections.Generic;
using DravaZo.BaseTypes;
using DravaZo.Integrations.MessageTypeOptions;

namespace DravaZo.MessageParsers
{
    public interface IFieldMessageTypeOptionsSupport
    {
        IFieldMessageTypeOptions MessageTypeOption(MessageTypes messageType);
        IFieldMessageTypeOptions MessageTypeOptionsCreateIfNotExist(MessageTypes messageType);
        IFieldMessageTypeOptions MessageTypeOptionSet(IFieldMessageTypeOptions options, MessageTypes messageType);
        string MessageTypePath(MessageTypes messageType);
        void MessageTypePathSet(string path, MessageTypes messageType);

        /// <summary>
        /// The setter lets the whole options map be replaced at once.
        /// </summary>
        Dictionary<MessageTypes, IFieldMessageTypeOptions> MessageTypeOptions { get; set; }
        string Name { get; set; }
        string DisplayName { get; set; }
    }
}
