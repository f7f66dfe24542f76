/*
 * Outcome of a document session lookup, with pinned values; Found is 0, so
 * default(FhirSoupDocumentSessionLookupStatus) reads as Found.
 */
namespace IntegrationHost.Server;

public enum FhirSoupDocumentSessionLookupStatus
{
  Found = 0,
  Missing = 1,
  Expired = 2,
}
