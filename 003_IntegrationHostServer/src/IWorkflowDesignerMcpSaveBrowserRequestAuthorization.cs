/*
 * Two browser authorization calls: one yields the current authenticated principal, the other the
 * current principal for editing a given workflow, taking an expected principal that a caller can
 * supply from the first call's result.
 */
using IntegrationHost.Types;
using Microsoft.AspNetCore.DataProtection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpSaveBrowserRequestAuthorization
{
  WorkflowDesignerMcpBrowserPrincipal RequireCurrentAuthenticatedPrincipal();

  WorkflowDesignerMcpBrowserPrincipal RequireCurrentWorkflowEditPrincipal(
    Guid workflowId,
    WorkflowDesignerMcpBrowserPrincipal expectedPrincipal);
}
