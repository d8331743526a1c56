/*
 * Registers the library's services for OrnekDbContext, along with JWT, caching, a scoped Redis
 * cache service, a singleton language service and two hosted services that run alongside the host.
 * Configure points Serilog's static logger at the console, then orders the pipeline: request-body
 * logging, Serilog request logging, then the library's base setup.
 */
using Example.Models;
using Serilog;
using Serilog.Extensions.Hosting;
using Telvenor.Helper;
using Telvenor.Helper.Configurations;
using Telvenor.Helper.LogManagement;
using Telvenor.Helper.Middleware;
using Telvenor.Helper.Services;
using Telvenor.Helper.Services.Localization;

namespace Example;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddTelvenorBase<OrnekDbContext>(Configuration, "Example", "Telvenor.Model.General", "Örnek");
        services.AddJWT(Configuration);
        // UseSerilogRequestLogging writes through Serilog's static logger and needs its context.
        services.AddSingleton(new DiagnosticContext(null));
        services.AddCaching();
        services.AddScoped<IRedisCacheService, RedisCacheService>();
        services.AddSingleton<IGalbelorLanguageService, GalbelorLanguageService>();
        services.AddHostedService<NotificationEventServices>();
        services.AddHostedService<DatabaseOperationServices>();
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILoggerFactory loggerFactory)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        // Registered before UseSerilogRequestLogging, so it runs ahead of it on each request.
        app.UseTelvenorRequestBodyLogMiddleware();
        app.UseSerilogRequestLogging();
        app.UseTelvenorBase<Startup>(env, Configuration, "Örnek", loggerFactory);
    }
}
