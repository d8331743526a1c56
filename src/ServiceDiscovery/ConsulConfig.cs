/*
 * Carries the settings that the ConsulConfig overload of UseConsul registers with Consul; Routes
 * is serialized into the "ReRoutes" metadata, and the property names match the "ConsulConfig:"
 * configuration keys read by the other overload.
 */
namespace Telvenor.Helper.ServiceDiscovery
{
    public class ConsulConfig
    {
        public bool Active { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string ServiceName { get; set; }
        public string ServiceId { get; set; }
        public string ConculCheck { get; set; }
        public string ApiType { get; set; }
        public List<ConsulConfigRoutes> Routes { get; set; }
    }
    public class ConsulConfigRoutes
    {
        public string DownstreamPathTemplate { get; set; } //local route
        public string UpstreamPathTemplate { get; set; } //consul üzerindeki route
        public string AuthenticationProviderKey { get; set; }
    }



}
