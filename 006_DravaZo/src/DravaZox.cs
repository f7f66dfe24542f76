/*
 * Holds one message parsed from raw text and describes its current field, segment and path as text
 * for diagnostics.
 */
#nullable enable

namespace DravaZo
{
    public class DravaZox
    {
        public override string ToString()
        {
            // Each part falls back to "null" or an empty string when the message, current segment
            // or current field is absent.
            return
                "Current Field = " + ((Message?.CurrentSegment?.CurrentField != null) ? Message.CurrentSegment.CurrentField.ToString() : "null") +
                "\r\nCurrent Segment header = " + ((Message?.CurrentSegment != null) ? Message.CurrentSegment.Header.ToString() : "null") +
                "\r\nlocation Code = " + (Message != null ? (Message.GetCurrentPath() ?? "") : "");
        }

        public Message Message { get; private set; }
        public int MyProperty { get; set; }

        public void SetMessage(string message)
        {
            // Replaces any earlier message; HL7Message is a separate property and is not set here.
            Message = new Message(message, isShown: true);
        }

        public string HL7Message { get; set; }

    }
}
