/*
 * Chooses whether to log everything, only listed items, or everything except listed ones.
 */
namespace IntegrationHost.Types
{
    public enum LogExemptionStyles
    {
        LogAll,
        LogAllListed,
        ExcludeAllListed
    }
}
