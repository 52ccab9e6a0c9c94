/*
 * Lists the adapters that are up and not loopback again on each property read, so every call
 * queries the system anew.
 */
using System.Net.NetworkInformation;

namespace FensaTra.SDK.Common.Helpers;

internal static class NetworkAdaptersHelper
{
    /// <summary>
    /// The addresses of the machine's network adapters that are up, loopback left out.
    /// </summary>
    internal static class NetworkAdapter
    {
        private static IEnumerable<NetworkInterface> Adapters => NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback);

        /// <summary>
        /// Keeps IPv4 and IPv6 addresses alike; one adapter may give several, and loopback
        /// addresses are filtered again one by one.
        /// </summary>
        public static List<System.Net.IPAddress> IPAddress => Adapters
            .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => !System.Net.IPAddress.IsLoopback(address))
            .ToList();

        /// <summary>
        /// Formats each hardware address as colon-separated hex pairs, e.g. 00:1A:2B:3C:4D:5E; an
        /// adapter without one gives an empty string, which is dropped.
        /// </summary>
        public static List<string> MacAddress => Adapters
            .Select(adapter => string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(part => part.ToString("X2"))))
            .Where(mac => mac.Length > 0)
            .ToList();
    }
}
