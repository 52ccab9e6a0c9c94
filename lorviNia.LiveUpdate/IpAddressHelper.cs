/*
 * Formats a proxy host for a host:port string: IPv6 literals are wrapped in square brackets so the
 * port colon stays unambiguous, and IPv4 addresses, DNS names and every other host form pass
 * through unchanged.
 */
using System;

namespace lorviNia.LiveUpdate
{
    internal static class IpAddressHelper
    {
        internal static string ResolveAddressType(string proxyHost)
        {
            try
            {
                var uriHostNameType = Uri.CheckHostName(proxyHost);

                switch (uriHostNameType)
                {
                    case UriHostNameType.IPv4:
                        return proxyHost;
                    case UriHostNameType.IPv6:
                        // Example: ::1 becomes [::1], so appending ":3128" later gives [::1]:3128.
                        return FormatIPv6Address(proxyHost);
                    case UriHostNameType.Dns:
                    default:
                        return proxyHost;
                }
            }
            catch
            {
                // Any exception from the host check is replaced by this generic one, so the
                // original cause is not carried along.
                throw new Exception("Unable to validate proxy address");
            }
        }

        private static string FormatIPv6Address(string proxyHost)
        {
            return $"[{proxyHost}]";
        }

    }

}
