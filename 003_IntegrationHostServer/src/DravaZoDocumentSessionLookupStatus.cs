/*
 * Lists the three outcomes a document session lookup can report: found, missing or expired.
 */
namespace IntegrationHost.Server;

public enum DravaZoDocumentSessionLookupStatus
{
    Found,
    Missing,
    Expired,
}
