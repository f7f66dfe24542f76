/*
 * Runs the back end: the web host with this assembly's controllers, the designer's MCP server
 * (get_runtime and read_logs, published through the tool-contract filters), and the workflow
 * engine. The desktop start sets DesktopListenAddress when a public origin fronts the host, and
 * DesktopStartupPhaseObserver to print each startup phase. Outside the desktop and web editors the
 * host is the stand-alone service: it also runs certificate management (its listener presents the
 * managed host certificate), the certificate and System Database monitors and the licence check.
 */
using DravaZo;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;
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
        var serviceMode = !DesktopEditorHost.IsEnabled && !WebEditorHost.IsEnabled;
        var url = DesktopListenAddress ?? SharedSettings.HostUrl;
        if (serviceMode)
        {
            // Before any workflow runs and before the listener accepts handshakes.
            HostCertificateService.Initialize(url);
            HostCertificateService.RegisterHostListener(url);
            HostCertificateService.PrepareRevocationPublication();
        }
        // Named after this assembly, so its controllers are found when another program starts the host.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory, ApplicationName = typeof(WorkflowHostService).Assembly.GetName().Name });
        // The host logs through NLog (Log.Instance); the console belongs to the startup lines.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        // An administrator's client certificate is checked against its pinned hash, not a chain.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
        {
            https.ServerCertificateSelector = (_, _) => HostCertificateService.HostListenerCertificate();
            https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
            https.AllowAnyClientCertificate();
        }));
        // The requests' reference-type fields are optional: the actions check each one (the sources are
        // compiled with nullable annotations, which would otherwise make every such field required).
        builder.Services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true)
            .AddJsonOptions(options => WorkflowRevisionJsonConverter.Configure(options.JsonSerializerOptions));
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddSingleton<WorkflowDesignerMcpDashboardService>();
        builder.Services.AddSingleton<WorkflowDesignerMcpPageBroker>();
        builder.Services.AddAuthentication().AddScheme<AuthenticationSchemeOptions, WorkflowDesignerMcpClientAuthenticationHandler>(WorkflowDesignerMcpClientClaims.AuthenticationType, null);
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
        app.UseRouting();
        app.Use((context, next) => StandaloneAdminCertificateAuthentication.AuthenticateAsync(context, () => next()));
        // An MCP request is made by the client whose bearer token it carries (WorkflowDesignerMcpClientStore).
        app.UseWhen(context => context.Request.Path.StartsWithSegments(McpPath), mcp => mcp.Use(async (context, next) =>
        {
            var result = await context.AuthenticateAsync(WorkflowDesignerMcpClientClaims.AuthenticationType);
            if (result.Succeeded)
                context.User = result.Principal;
            await next();
        }));
        app.MapControllers();
        app.MapMcp(McpPath);

        WorkflowHost.Instance.Start();
        DesktopStartupPhaseObserver?.Invoke("WORKFLOWS_STARTED");
        app.StartAsync().GetAwaiter().GetResult();
        DesktopStartupPhaseObserver?.Invoke("HOST_LISTENING");
        if (serviceMode)
        {
            HostCertificateMonitor.StartHost();
            SystemDatabaseNoticeMonitor.StartHost();
            DesktopStartupLicenseState.Start(null);
        }
    }

    public void Stop()
    {
        app?.StopAsync().GetAwaiter().GetResult();
        HostCertificateMonitor.StopHost();
        SystemDatabaseNoticeMonitor.StopHost();
        WorkflowHost.Instance.Stop();
        HostCertificateService.Stop();
        (app as IAsyncDisposable)?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        app = null;
    }
}
