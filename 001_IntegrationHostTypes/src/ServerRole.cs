/*
 * Lists server roles from Development to Production; Development is zero, so it is the default.
 */
namespace IntegrationHost.Types
{
    public enum ServerRole
    {
        Development,
        Test,
        Staging,
        Production,
    }
}
