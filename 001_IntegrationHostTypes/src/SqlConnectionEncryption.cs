/*
 * Lists SQL connection encryption modes; Unspecified is zero, the value when none is set.
 */
namespace IntegrationHost.Types
{
    public enum SqlConnectionEncryption
    {
        Unspecified,
        Optional,
        Mandatory,
        Strict,
    }
}
