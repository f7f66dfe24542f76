/*
 * Resolves, from a workflow id alone, the current browser principal for editing that workflow;
 * unlike the save-request variant, it takes no expected principal to compare against.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using IntegrationHost.Types;
using Microsoft.AspNetCore.DataProtection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IntegrationHost.Server;

internal interface IWorkflowDesignerMcpNoTouchBrowserAuthorization
{
  WorkflowDesignerMcpBrowserPrincipal RequireCurrentWorkflowEditPrincipal(Guid workflowId);
}
