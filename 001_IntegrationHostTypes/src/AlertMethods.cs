/*
 * Alert delivery methods; Unknown, the first member, is the zero default.
 */
namespace IntegrationHost.Types
{
    public enum AlertMethods
    {
        Unknown,
        SmtpEmail,
        CallRestApi,
    }
}
