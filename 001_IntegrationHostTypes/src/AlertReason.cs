/*
 * Lists the events that can raise an alert: start and stop pairs, errors, workflow notifications
 * and message silence.
 */
namespace IntegrationHost.Types
{
    public enum AlertReason
    {
        IntegrationStarted,
        IntegrationStopped,

        IntegrationError,
        ResponseError,

        HostServiceStarted,
        HostServiceStopped,

        WorkflowNotification,

        NoMessagesReceived,
    }
}
