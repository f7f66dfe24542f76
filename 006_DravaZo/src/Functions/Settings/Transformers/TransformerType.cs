using System.Collections.Generic;

namespace DravaZo.Functions.Settings.Transformers
{
    /// <summary>
    /// A kind of transformer action the designer can add: its type name, display name and the message types it works on.
    /// </summary>
    public class TransformerType
    {
        public TransformerType(string typeName, string displayName)
        {
            TypeName = typeName;
            DisplayName = displayName;
        }

        public string TypeName { get; }

        public string DisplayName { get; }

        public List<MessageTypes> SupportedMessageTypes { get; set; } = new List<MessageTypes>();

        public override string ToString() => DisplayName;
    }
}
