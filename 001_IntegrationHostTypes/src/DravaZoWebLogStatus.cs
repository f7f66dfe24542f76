/*
 * Gives a logged message's outcome; members number zero to three in declared order, so reordering
 * them changes their numeric values.
 */
namespace IntegrationHost.Types
{
    // Mirrors the HAPI LogedSoupMessageStatus enum exactly (Succeeded /
    // Failed / Canceled / Processing) — kept as our own enum so callers
    // can branch on it without reaching into HAPI's namespace, and so
    // the json payload uses stable PascalCase names.
    public enum DravaZoWebLogStatus
    {
        Succeeded,
        Failed,
        Canceled,
        Processing,
    }
}
