/*
 * Declares where protected workflow drafts are kept: Read returns the stored text for a key, or
 * null when none is stored, and Write replaces it.
 */
namespace IntegrationHost.Server;

internal interface IWorkflowSafeDraftPersistence
{
    string? Read(string key);

    void Write(string key, string content);
}
