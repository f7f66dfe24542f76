/*
 * Exposes a read-only MCP tool that reports workflow and server runtime status for the calling
 * client. It resolves the caller from the current HTTP user and passes that identity, with the
 * optional workflow id, to the dashboard service.
 */
using IntegrationHost.Types;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using System;
using System.ComponentModel;
using System.Threading;

namespace IntegrationHost.Server;

[McpServerToolType]
public sealed class WorkflowDesignerMcpRuntimeTools
{
	[McpServerTool(
		Name = "get_runtime",
		Title = "Read workflow and server runtime status",
		ReadOnly = true,
		Destructive = false,
		Idempotent = true,
		OpenWorld = false,
		UseStructuredContent = true)]
	[Description("Read runtime counters, state, last message and error times, dashboard notifications, and server health. No open browser page is needed. Omit workflowId for all workflows the connection owner may see.")]
	public WorkflowDesignerMcpRuntimeResult GetRuntime(IServiceProvider services, CancellationToken cancellationToken, Guid? workflowId = null)
	{
		// The identity is resolved before the try block, so any exception from it is not rewrapped
		// by the handlers below.
		WorkflowDesignerMcpClientIdentity identity = WorkflowDesignerMcpClientClaims.RequireClient(services.GetRequiredService<IHttpContextAccessor>().HttpContext?.User);
		try
		{
			return services.GetRequiredService<WorkflowDesignerMcpDashboardService>().GetRuntime(identity, workflowId, cancellationToken);
		}
		catch (UnauthorizedAccessException exception)
		{
			// Access and input errors keep their original message, so the caller sees why its
			// request was refused.
			throw new McpException(exception.Message);
		}
		catch (ArgumentException exception)
		{
			throw new McpException(exception.Message);
		}
		catch (Exception exception) when (exception is not OperationCanceledException)
		{
			// Other failures are logged in full but reported with a fixed message. The filter
			// leaves cancellation to propagate unchanged.
			DravaZo.Log.Instance.Warn(exception, "Could not read MCP runtime status.");
			throw new McpException("The Integration Host could not read runtime status.");
		}
	}
}
