/*
 * Proxy configuration; Username and Password hold encrypted text that LinuxLiveUpdate decrypts
 * before URL-encoding them into the proxy address.
 */
namespace lorviNia.LiveUpdate.Models
{
    public class ProxySettings
    {
        public bool IsEnabled { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string[] BypassedHosts { get; set; }
    }
}
