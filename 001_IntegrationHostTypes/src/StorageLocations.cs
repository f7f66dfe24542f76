/*
 * Lists storage locations with display labels in Description attributes; File is zero, so it is
 * the default.
 */
using System.ComponentModel;

namespace IntegrationHost.Types
{
    public enum StorageLocations
    {
        [Description("File")]
        File,
        [Description("Database")]
        Database,
        [Description("Azure Vault")]
        AzureVault
    }
}
