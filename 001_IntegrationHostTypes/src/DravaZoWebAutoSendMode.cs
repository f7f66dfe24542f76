/*
 * Sets the pace at which auto-send moves to the next message.
 */
namespace IntegrationHost.Types
{
    public enum DravaZoWebAutoSendMode
    {
        MoveNextRapidly,
        MoveNextEverySecond,
    }
}
