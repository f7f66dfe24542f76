/*
 * Anonymizes the message in place through the shared Anonymizer instance, then returns that same
 * message object.
 */
using DravaZo.Workflow.Anon;

namespace DravaZo.MessageUpdaters
{
    public class AnonymizerMessageUpdater : MessageUpdater
    {
        public override Message Update(Message message)
        {
            var anonymizer = Anonymizer.Instance; 
            anonymizer.Anonymize(message);
            return message;
        }
    }
}
