/*
 * Declares a string-to-string pair that protects credential secrets and unprotects them.
 */
namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpCredentialProtector
{
    string Protect(string secret);

    string Unprotect(string protectedSecret);
}
