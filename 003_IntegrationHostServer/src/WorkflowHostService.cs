/*
 * Runs the back end: the web host with this assembly's controllers, the designer's MCP server
 * (get_runtime and read_logs, published through the tool-contract filters), and the workflow
 * engine. The desktop start sets DesktopListenAddress when a public origin fronts the host, and
 * DesktopStartupPhaseObserver to print each startup phase.
 */
using DravaZo;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IntegrationHost.Server;

public sealed class WorkflowHostService
{
    /// <summary>The path the MCP endpoint is mapped to.</summary>
    public const string McpPath = "/mcp";

    public static Action<string> DesktopStartupPhaseObserver { get; set; }

    /// <summary>The address to listen on instead of SharedSettings.HostUrl.</summary>
    public static string DesktopListenAddress { get; set; }

    private WebApplication app;

    public void Start()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        // The host logs through NLog (Log.Instance); the console belongs to the startup lines.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(DesktopListenAddress ?? SharedSettings.HostUrl);
        builder.Services.AddControllers()
            .AddJsonOptions(options => WorkflowRevisionJsonConverter.Configure(options.JsonSerializerOptions));
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<WorkflowDesignerMcpDashboardService>();
        builder.Services.AddSingleton<WorkflowDesignerMcpPageBroker>();
        builder.Services.AddMcpServer()
            .WithHttpTransport()
            .WithTools<WorkflowDesignerMcpRuntimeTools>()
            .WithTools<WorkflowDesignerMcpLogTools>()
            .WithRequestFilters(filters =>
            {
                filters.AddListToolsFilter(next => async (request, cancellationToken) =>
                    WorkflowDesignerMcpInputSchemas.Publish(await next(request, cancellationToken)));
                filters.AddCallToolFilter(next => async (request, cancellationToken) =>
                    WorkflowDesignerMcpInputSchemas.PublishCallResult(await next(request, cancellationToken)));
            });
        app = builder.Build();
        app.UseHostErrorResponses();
        app.MapControllers();
        app.MapMcp(McpPath);

        WorkflowHost.Instance.Start();
        DesktopStartupPhaseObserver?.Invoke("WORKFLOWS_STARTED");
        app.StartAsync().GetAwaiter().GetResult();
        DesktopStartupPhaseObserver?.Invoke("HOST_LISTENING");
    }

    public void Stop()
    {
        app?.StopAsync().GetAwaiter().GetResult();
        WorkflowHost.Instance.Stop();
        (app as IAsyncDisposable)?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        app = null;
    }
}
