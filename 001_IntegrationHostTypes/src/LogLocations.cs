/*
 * Chooses whether logs are kept in memory or in a database.
 */
using System;

namespace IntegrationHost.Types
{
    public enum LogLocations
    {
        Memory,
        Database
    }
}
