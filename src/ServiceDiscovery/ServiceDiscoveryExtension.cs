/*
 * Registers the running service with a Consul agent at startup and deregisters it when the
 * application stops. AddConsulConfig must run first, since both UseConsul overloads resolve the
 * IConsulClient singleton it adds. One overload reads "ConsulConfig:" settings and "ApplicationIp"
 * from configuration, and the other takes a ConsulConfig object and the IP directly. Both take the
 * port from the server's first bound address, clear any registration with the same ID, register
 * with an HTTP health check, and hook deregistration to ApplicationStopping.
 */
using Consul;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Telvenor.Helper.ServiceDiscovery
{
    public static class ServiceDiscoveryExtension
    {
        // IServiceCollection'a gerekli servisler eklenir
        public static IServiceCollection AddConsulConfig(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IConsulClient, ConsulClient>(p => new ConsulClient(consulConfig =>
            {
                var address = configuration.GetValue<string>("ConsulConfig:Host") + ":" + configuration.GetValue<string>("ConsulConfig:Port");
                consulConfig.Address = new Uri(address);
            }));
            return services;
        }

        public static IApplicationBuilder UseConsul(this IApplicationBuilder app, IConfiguration configuration)
        {
            var consulClient = app.ApplicationServices.GetRequiredService<IConsulClient>();
            var logger = app.ApplicationServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("AppExtensions");
            var lifetime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();

            // Without the server feature collection nothing is registered and the builder is
            // returned unchanged.
            var features = app.Properties["server.Features"] as FeatureCollection;
            if (features == null) return app;
            var addresses = features.Get<IServerAddressesFeature>();
            var address = addresses.Addresses.First();

            var ip = configuration.GetValue<string>("ApplicationIp");
            string conculCheck = configuration.GetValue<string>("ConsulConfig:ConculCheck");
            if (string.IsNullOrEmpty(conculCheck)) conculCheck = "/api/v1/consulcheck";
            var serviceName = configuration.GetValue<string>("ConsulConfig:ServiceName");
            var serviceId = configuration.GetValue<string>("ConsulConfig:ServiceId");

            var uri = new Uri(address);
            var meta = new Dictionary<string, string>();

            // ApiType is always added, even when the setting is missing.
            meta.Add("ApiType", configuration.GetValue<string>("ConsulConfig:ApiType"));

            // A single route goes under "ReRoute" only when DownstreamPathTemplate is set, and a
            // list goes under "ReRoutes" only when it has entries; both may be present.
            if (configuration["ConsulConfig:DownstreamPathTemplate"] != null)
            {
                var reroutejson = System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    DownstreamPathTemplate = configuration.GetValue<string>("ConsulConfig:DownstreamPathTemplate"),
                    UpstreamPathTemplate = configuration.GetValue<string>("ConsulConfig:UpstreamPathTemplate"),
                    AuthenticationProviderKey = configuration.GetValue<string>("ConsulConfig:AuthenticationProviderKey")
                });
                meta.Add("ReRoute", reroutejson);
            }
            var routes = configuration.GetSection("ConsulConfig:ReRoutes").Get<List<ConsulConfigRoutes>>();
            if (routes != null && routes.Any())
            {
                meta.Add("ReRoutes", System.Text.Json.JsonSerializer.Serialize(routes));
            }

            // The registered address has its scheme removed, but the health-check URL keeps it;
            // Consul polls the check every 3 seconds with a 5-second timeout.
            var registration = new AgentServiceRegistration()
            {
                ID = serviceId,
                Name = serviceName,
                Address = ip?.Replace("http://", "").Replace("https://", "") ?? "",
                Port = uri.Port,
                Tags = new[] { serviceName },
                Meta = meta,
                EnableTagOverride = true,
                Check = new AgentCheckRegistration()
                {
                    HTTP = $"{ip}:{uri.Port}{conculCheck}",
                    Interval = TimeSpan.FromSeconds(3),
                    Timeout = TimeSpan.FromSeconds(5),
                    Name = "ConsulCheck",
                    Notes = $"{ip}:{uri.Port}{conculCheck} adresine ping atar"
                }
            };

            logger.LogInformation("Registering with Consul");
            // Deregistering first removes any earlier registration under the same ID; both calls
            // block until the agent answers, so startup waits on Consul.
            consulClient.Agent.ServiceDeregister(registration.ID).GetAwaiter().GetResult();
            consulClient.Agent.ServiceRegister(registration).ConfigureAwait(true).GetAwaiter().GetResult();

            // Runs on shutdown so that the service leaves the catalog.
            lifetime.ApplicationStopping.Register(() =>
            {
                logger.LogInformation("Unregistering from Consul");
                consulClient.Agent.ServiceDeregister(registration.ID).GetAwaiter().GetResult();
            });
            return app;
        }

        /// <summary>
        /// Follows the same steps as the configuration overload but takes every value from cconfig
        /// and AppIp.
        /// </summary>
        public static IApplicationBuilder UseConsul(this IApplicationBuilder app, ConsulConfig cconfig, string AppIp)
        {
            var consulClient = app.ApplicationServices.GetRequiredService<IConsulClient>();
            var logger = app.ApplicationServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("AppExtensions");
            var lifetime = app.ApplicationServices.GetRequiredService<IHostApplicationLifetime>();

            var features = app.Properties["server.Features"] as FeatureCollection;
            if (features == null) return app;
            var addresses = features.Get<IServerAddressesFeature>();
            var address = addresses.Addresses.First();

            // Writes the default check path back into the caller's cconfig.
            if (string.IsNullOrEmpty(cconfig.ConculCheck)) cconfig.ConculCheck = "/api/v1/consulcheck";

            var uri = new Uri(address);
            // "ReRoutes" is always added here, holding the JSON text "null" when Routes is null.
            var reroutejson = System.Text.Json.JsonSerializer.Serialize(cconfig.Routes);
            var meta = new Dictionary<string, string>();
            meta.Add("ReRoutes", reroutejson);
            meta.Add("ApiType", cconfig.ApiType);

            var registration = new AgentServiceRegistration()
            {
                ID = cconfig.ServiceId,
                Name = cconfig.ServiceName,
                Address = AppIp?.Replace("http://", "").Replace("https://", "") ?? "",
                Port = uri.Port,
                Tags = new[] { cconfig.ServiceName },
                Meta = meta,
                EnableTagOverride = true,
                Check = new AgentCheckRegistration()
                {
                    HTTP = $"{AppIp}:{uri.Port}{cconfig.ConculCheck}",                    
                    Interval = TimeSpan.FromSeconds(3),
                    Timeout = TimeSpan.FromSeconds(5),
                    Name = "ConsulCheck",
                    Notes = $"{AppIp}:{uri.Port}{cconfig.ConculCheck} adresine ping atar"
                }
            };

            logger.LogInformation("Registering with Consul");
            consulClient.Agent.ServiceDeregister(registration.ID).GetAwaiter().GetResult();
            consulClient.Agent.ServiceRegister(registration).ConfigureAwait(true).GetAwaiter().GetResult();

            lifetime.ApplicationStopping.Register(() =>
            {
                logger.LogInformation("Unregistering from Consul");
                consulClient.Agent.ServiceDeregister(registration.ID).GetAwaiter().GetResult();
            });
            return app;
        }

    }
}
