/*
 * Declares three overloads for creating a notification from text, optionally critical and with a
 * uniqueness code.
 */
namespace DravaZo.Integrations.CodeTemplates
{
    public interface INotificationProxy
    {
        void Create(string text);
        void Create(string text, bool critical, string uniquenessCode);
        void Create(string text, string uniquenessCode);
    }
}
