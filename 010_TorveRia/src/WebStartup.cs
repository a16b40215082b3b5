/*
 * Sets up the ASP.NET Core web host. ConfigureServices registers controllers, Razor pages, Blazor
 * Server, SignalR, cookie authentication, localization and SQLite stores, and Configure builds the
 * request pipeline and maps the endpoints. Many services are not built here but forwarded from the
 * Prism container through ContainerLocator, so web requests share the instances the rest of the
 * application uses; that container must be initialized and hold those registrations before the
 * host starts. Configure depends on registrations made in ConfigureServices, such as
 * WebAssetWatcher and RequestLocalizationOptions.
 */
using System.Globalization;
using System.Reflection;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Common.Interfaces.Redundancy;
using TorveRia.Common.PropertyValues;
using TorveRia.Controllers;
using TorveRia.Triggers;
using TorveRia.Web;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using Prism.Ioc;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Options;
using NLog;

namespace TorveRia;

public class WebStartup
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Controllers are discovered in the assembly that holds CompositionsController, and
        // AddControllersAsServices makes the service container create them, so their constructor
        // dependencies come from the registrations below.
        Assembly asm = typeof(CompositionsController).Assembly;
        services.AddControllers().AddApplicationPart(asm).AddControllersAsServices();

        services.AddRazorPages()
            .AddApplicationPart(typeof(WebStartup).Assembly)   // lets /_Host.cshtml and /Error.cshtml be found
            .AddRazorRuntimeCompilation();   // used as deployed file for quick changes only


        services.AddLocalization();

        // Sanitize loaded languages before it becomes the request default
        services.Configure<RequestLocalizationOptions>(options =>
        {
            CultureInfo[] supported = WebLanguages.All.Select(l => l.Culture).Select(c => new CultureInfo(c)).ToArray();
            // This lambda runs when the options are first requested, so it reads the configured
            // language at that moment; WebLanguages.Normalize maps that value before it becomes
            // the default culture.
            options.DefaultRequestCulture = new RequestCulture(WebLanguages.Normalize(ContainerLocator.Container.Resolve<ISettingsService>().Language));
            options.SupportedCultures = supported;
            options.SupportedUICultures = supported;
        });

        // HttpContext is available to Blazor Server components (they're reachable from service to HttpContext).
        services.AddHttpContextAccessor();

        // used to authenticate our HttpClient requests to local API endpoints
        services.AddScoped<SelfApiCookie>();

        // Settings are resolved once and captured by the registrations below (cookie validation,
        // database path, base address), so later changes to port or docs path are not seen by
        // them.
        ISettingsService settings = ContainerLocator.Container.Resolve<ISettingsService>();
        string qrCodesDbPath = ServerPaths.GetQrCodesDatabasePath(settings.PathProgrammDocs);
        // SQLite needs the folder to exist before it opens the file, and CreateDirectory does
        // nothing if the folder is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(qrCodesDbPath)!);
        // Both the context and its options are scoped, so each request or Blazor circuit gets its
        // own QrTokenDbContext.
        services.AddDbContext<QrTokenDbContext>(o => o.UseSqlite($"Data Source={qrCodesDbPath}"), ServiceLifetime.Scoped, ServiceLifetime.Scoped);

        services.AddAuthentication("Cookies")
            .AddCookie(o =>
            {
                o.LoginPath = new PathString("/login");
                // With sliding expiration the cookie is reissued once more than half of
                // WebSessionStore.Lifetime has passed on a request, so active users stay signed
                // in.
                o.ExpireTimeSpan = WebSessionStore.Lifetime;
                o.SlidingExpiration = true;
                // Each authenticated request has its cookie principal checked again by
                // WebSessionAuth against the captured settings.
                o.Events.OnValidatePrincipal = context => WebSessionAuth.ValidateAsync(context, settings);
                o.Events.OnRedirectToLogin = context =>
                {
                    // A request to /api/items gets a bare 401 that scripts and HttpClient calls
                    // can detect, while a page such as /settings is redirected to /login with a
                    // return URL.
                    if (context.Request.Path.StartsWithSegments("/api"))
                        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    else
                        context.Response.Redirect(context.RedirectUri);
                    return Task.CompletedTask;
                };
            });
        services.AddAuthorization();

        // The self client always uses https on localhost with the configured WebServerPort.
        Uri baseAddress = new Uri($"https://localhost:{settings.WebServerPort}/");
        services.AddHttpClient("self", client => { client.BaseAddress = baseAddress; });
        // Components that inject HttpClient get the named self client with SelfApiCookie applied,
        // so their calls to the local API carry the current scope's authentication.
        services.AddScoped(sp =>
        {
            HttpClient client = sp.GetRequiredService<IHttpClientFactory>().CreateClient("self");
            sp.GetRequiredService<SelfApiCookie>().Apply(client);
            return client;
        });

        services.AddCors(o => o.AddPolicy("AllowAll", b => b.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader()));

        // share the same player instance the UI uses
        services.AddSingleton<IMediaPlayer>(_ => ContainerLocator.Container.Resolve<IMediaPlayer>());
        services.AddSingleton<IGroupPlaybackService>(_ => ContainerLocator.Container.Resolve<IGroupPlaybackService>());

        services.AddSingleton<ICompositionNamingService>(_ => ContainerLocator.Container.Resolve<ICompositionNamingService>());
        // GetService returns null when no logger is registered, so the watcher may receive a null
        // logger.
        services.AddSingleton<WebAssetWatcher>(sp => new WebAssetWatcher(sp.GetService<ILogger<WebAssetWatcher>>()));
        services.AddSingleton<PreviewWebSocketHandler>();
        services.AddSingleton<IWebSceneViewService>(_ => ContainerLocator.Container.Resolve<IWebSceneViewService>());
        services.AddSingleton<SceneViewWebSocketHandler>();
        services.AddSingleton<ITriggerRuntime>(_ => ContainerLocator.Container.Resolve<ITriggerRuntime>());
        services.AddSingleton<IPropertyValueSearchService>(_ => ContainerLocator.Container.Resolve<IPropertyValueSearchService>());
        services.AddSingleton<WebControlTriggerSource>(_ => ContainerLocator.Container.Resolve<WebControlTriggerSource>());
        services.AddSingleton<WebControlLayoutService>(_ => ContainerLocator.Container.Resolve<WebControlLayoutService>());
        services.AddSingleton<IApplicationStatusService>(_ => ContainerLocator.Container.Resolve<IApplicationStatusService>());
        services.AddSingleton<IWebServerService>(_ => ContainerLocator.Container.Resolve<IWebServerService>());
        services.AddSingleton<IRedundancyService>(_ => ContainerLocator.Container.Resolve<IRedundancyService>());
        services.AddSingleton<IDeviceDiagnosticsService>(_ => ContainerLocator.Container.Resolve<IDeviceDiagnosticsService>());
        services.AddSingleton<ISystemInfoService>(_ => ContainerLocator.Container.Resolve<ISystemInfoService>());
        services.AddSingleton<SystemMetricsService>();
        services.AddHttpClient("internet-connectivity", client =>
        {
            // Connectivity probes give up after five seconds, and a response body larger than 1024
            // bytes makes the read throw. Redirects and cookies are disabled on the handler.
            client.Timeout = TimeSpan.FromSeconds(5);
            client.MaxResponseContentBufferSize = 1024;
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        services.AddSingleton<InternetConnectivityService>();
        // The hosted service is taken from the singleton registration so the instance running in
        // the background is the same one that gets injected; AddHostedService<T>() would create a
        // second one.
        services.AddHostedService(sp => sp.GetRequiredService<InternetConnectivityService>());
        services.AddSingleton(sp => new SystemMetricsHistory(
            Path.Combine(Path.GetDirectoryName(qrCodesDbPath)!, "system-metrics.sqlite"),
            sp.GetRequiredService<ILogger<SystemMetricsHistory>>()));
        services.AddHostedService(sp => sp.GetRequiredService<SystemMetricsHistory>());
        services.AddHostedService(sp => sp.GetRequiredService<SystemMetricsService>());

        services.AddScoped<LocalizationService>();
        services.AddSingleton<ProjectSaveState>();
        services.AddSingleton<ProjectPackageService>();

        // Blazor Server (the UI). Needs Razor components + the Blazor circuit machinery.
        services.AddServerSideBlazor(o =>
        {
            o.DetailedErrors = true;
            // Up to 100 disconnected circuits are kept in memory so their clients can reconnect
            // without losing state.
            o.DisconnectedCircuitMaxRetained = 100;
            o.JSInteropDefaultCallTimeout = TimeSpan.FromSeconds(30);
        }).AddHubOptions(o => o.MaximumReceiveMessageSize = 5 * 1024 * 1024);

        // UI auth state from the same session store (cookie validation already ran)
        services.AddScoped<AuthenticationStateProvider, WebSessionRevalidatingAuthStateProvider>();

        // The 5 MB receive limit is set again for the other SignalR hubs, because the Blazor hub
        // options above apply only to the Blazor hub.
        services.AddSignalR(o => o.MaximumReceiveMessageSize = 5 * 1024 * 1024);
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // With WebServerAllowHttp set, both HSTS and HTTPS redirection are skipped, so plain http
        // requests are served as they are.
        bool allowHttp = ContainerLocator.Container.Resolve<ISettingsService>().WebServerAllowHttp;
        if (env.IsDevelopment()) app.UseDeveloperExceptionPage();
        else { app.UseExceptionHandler("/Error"); if (!allowHttp) app.UseHsts(); }
        if (!allowHttp) app.UseHttpsRedirection();                // https redirection

        // UI CSS/JS: custom provider, cache headers per kind
        WebAssetWatcher assets = app.ApplicationServices.GetRequiredService<WebAssetWatcher>();
        // Assets come from the watcher's file provider, and files whose extension has no known
        // content type are not served.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = assets.CreateFileProvider(),
            ServeUnknownFileTypes = false,
            OnPrepareResponse = WebAssetCacheHeaders.Apply,
        });

        // Resolving these options runs the configuration lambda from ConfigureServices, including
        // the Prism settings lookup.
        app.UseRequestLocalization(app.ApplicationServices.GetRequiredService<IOptions<RequestLocalizationOptions>>().Value);
        app.Use(async (ctx, next) => {
            await next();
        });
        // WebSockets must be enabled before the /ws endpoints run, or their handlers cannot accept
        // the upgrade.
        app.UseWebSockets();
        
        app.UseRouting();

        // CORS sits between routing and endpoints, so the policy applies to the endpoint that
        // routing selected.
        app.UseCors("AllowAll");

        // Authentication has to run before the panel filter below, because that filter reads
        // ctx.User.
        app.UseAuthentication();
        app.UseAuthorization();

        app.Use(async (ctx, next) => { // panel-only cookies stop at panel space
            // The request stops here for a panel session asking for a path outside its allowed
            // set. API paths get 403 and other paths are redirected to /trigger-ui.
            if (WebSessionAuth.IsPanel(ctx.User) && !WebRoles.PanelMayRequest(ctx.Request.Path))
            {
                if (WebRoles.IsApi(ctx.Request.Path))
                    ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                else
                    ctx.Response.Redirect("/trigger-ui");
                return;
            }
            await next();
        });
        
        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
            endpoints.MapRazorPages();

            // Blazor: UI pages + signalr to pages
            endpoints.MapBlazorHub();
            // The fallback has the lowest priority, so controllers, hubs and explicit routes match
            // first, and any other URL renders the Blazor host page.
            endpoints.MapFallbackToPage("/_Host");   // host page for any other non-controller url (eg / ...)

            endpoints.MapHub<TriggerHub>("/triggerHub");
            endpoints.MapHub<PreviewHub>("/previewHub");

            // helpers for quick testing
            endpoints.MapGet("/__routes", (EndpointDataSource ds) => string.Join('\n', ds.Endpoints.Select(e => e.DisplayName)));
            endpoints.MapGet("/ping", () => Results.Text("pong"));

            endpoints.MapGet("/api/assets/version", (WebAssetWatcher watcher, HttpContext ctx) =>
            {
                // no-store keeps browsers and proxies from caching the reply, so each call returns
                // the watcher's current CSS and app versions.
                ctx.Response.Headers.CacheControl = "no-store";
                return Results.Json(new Dictionary<string, string> { ["css"] = watcher.CssVersion, ["app"] = watcher.AppVersion });
            });

            endpoints.Map("/ws/preview", async ctx => // WebSocket endpoints (not controllers or Blazor)
            {
                // The handlers are singletons, so every connection shares one instance, and the
                // request finishes only when HandleAsync returns.
                PreviewWebSocketHandler handler = ctx.RequestServices.GetRequiredService<PreviewWebSocketHandler>();
                await handler.HandleAsync(ctx);
            });
            endpoints.Map("/ws/scene", async ctx =>
            {
                SceneViewWebSocketHandler handler = ctx.RequestServices.GetRequiredService<SceneViewWebSocketHandler>();
                await handler.HandleAsync(ctx);
            });
        });
    }
}
