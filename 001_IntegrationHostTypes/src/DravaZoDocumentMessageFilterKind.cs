/*
 * Lists the three kinds of message filter: string, date and validation.
 */
namespace IntegrationHost.Types
{
    public enum DravaZoDocumentMessageFilterKind
    {
        String,
        Date,
        Validation,
    }
}
