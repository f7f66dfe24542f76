namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpCredentialProtector
{
  string Protect(string secret);

  string Unprotect(string protectedSecret);
}
