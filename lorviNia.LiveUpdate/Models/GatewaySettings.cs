/*
 * Gateway configuration; when it is enabled with a non-blank host, LinuxLiveUpdate uses it instead
 * of ProxySettings.
 */
namespace lorviNia.LiveUpdate.Models
{
    public class GatewaySettings
    {
        public bool IsEnabled { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string[] BypassedHosts { get; set; }
    }
}
