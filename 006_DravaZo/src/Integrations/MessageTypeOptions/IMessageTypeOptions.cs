namespace DravaZo.Integrations.MessageTypeOptions
{
    /// <summary>
    /// Options that say how a message of one type is read and written.
    /// </summary>
    public interface IMessageTypeOptions { }

    /// <summary>
    /// Message type options of a delimited (field based) message type.
    /// </summary>
    public interface IFieldMessageTypeOptions : IMessageTypeOptions { }

    /// <summary>
    /// CSV options as custom code creates them.
    /// </summary>
    public class CsvMessageTypeOptions : IFieldMessageTypeOptions
    {
        public bool HasHeader { get; set; }
        public string Header { get; set; }
        public bool HasFooter { get; set; }
        public string Footer { get; set; }
        public string Delimiter { get; set; }
    }

    /// <summary>
    /// Text options as custom code creates them.
    /// </summary>
    public class TextMessageTypeOptions : IMessageTypeOptions
    {
        public bool HasHeader { get; set; }
        public string Header { get; set; }
        public bool HasFooter { get; set; }
        public string Footer { get; set; }
        public string Delimiter { get; set; }
    }
}
