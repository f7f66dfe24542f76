/*
 * Chooses whether a validation filter matches valid or invalid messages.
 */
namespace IntegrationHost.Types
{
    public enum DravaZoDocumentValidFilterComparer
    {
        Valid,
        Invalid,
    }
}
