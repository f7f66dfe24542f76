/*
 * Reads acknowledgment data from the MSA segment of a parsed message. The code comes from MSA-1
 * and is cached. The text comes from MSA-3; when MSA-3 is empty, it falls back to a readable
 * description of the code.
 */
namespace DravaZo
{
    public class AckMessage : Message
    {
        /// <summary>
        /// Cache for MSA-1, filled on first read. An empty value counts as "not read yet", so an
        /// MSA-1 that really is empty is read again on every access.
        /// </summary>
        private string acknowledgmentCode = "";

        public AckMessage(string text, bool isShown)
            : base(text, isShown)
        {

        }
        public string TextMessage
        {
            get
            {
                string textMessage = GetPartText(new PathSplitter(SegmentsEnum.MSA, 3));
                // With no text in MSA-3, the description is used instead. For example, code "AE"
                // yields "Application Error", and an unknown code yields the code itself.
                if(textMessage == "")
                {
                    textMessage = AcknowledgmentCodeDescription;
                }
                return textMessage;
            }
        }
        public string AcknowledgmentCode
        {
            get
            {
                if(acknowledgmentCode == "")
                {
                    acknowledgmentCode =  GetPartText(new PathSplitter(SegmentsEnum.MSA, 1));
                }
                return acknowledgmentCode;
            }
        }
        public string AcknowledgmentCodeDescription
        {
            get
            {
                switch (AcknowledgmentCode)
                {
                    case "AA":
                        return "Application Accept";
                    case "AE":
                        return "Application Error";
                    case "AR":
                        return "Application Reject";
                    // The AcknowledgmentCode read in the switch header has just filled the cache,
                    // so the raw code is returned for unknown values.
                    default:
                        return acknowledgmentCode;
                }

            }
        }

    }
}
