/*
 * Base for updaters that take a message and return the updated message.
 */
namespace DravaZo.MessageUpdaters
{
    public abstract class MessageUpdater
    {
        protected MessageUpdater()
        {

        }
        public abstract Message Update(Message message);
    }
}
