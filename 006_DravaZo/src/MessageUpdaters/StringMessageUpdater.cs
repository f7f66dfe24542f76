/*
 * Replaces the text of the message part found at Path with ToValue by splicing it into the
 * message's full text; a missing part leaves the text unchanged.
 */
namespace DravaZo.MessageUpdaters
{
    public class StringMessageUpdater : MessageUpdater
    {
        public override Message Update(Message message)
        {
            BasePart basePart = message.GetPart(Path);
            if (basePart != null)
            {
                // The cut spans the part's original length, so ToValue may be shorter or longer;
                // for example, with start 4 and old text "abc", characters 0-3 are kept and the
                // rest resumes at 7.
                message.Text = message.Text.Substring(0, basePart.PositionInTheDocument.Start) +
                    ToValue +
                    message.Text.Substring(basePart.PositionInTheDocument.Start + basePart.Text.Length);
                basePart.Message.Reload();
            }

            return message;
        }

        public PathSplitter Path { get; set; }
        public string ToValue { get; set; }

        public override string ToString()
        {
            return "set " + Path?.ToString()+" to \"" + Helpers.TruncateString(ToValue, 20) + "\""; 
        }
    }
}
