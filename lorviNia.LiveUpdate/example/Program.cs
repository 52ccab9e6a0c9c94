using System;
using lorviNia.Security;
using Microsoft.Extensions.Configuration;

namespace lorviNia.LiveUpdate.Example
{
    // Updates a package the way the agent does, with the proxy or gateway that torrelio-gateway-config and ProxyConfigureUtility wrote:
    // dotnet lorviNia.LiveUpdate.Example.dll PACKAGE_NAME
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: lorviNia.LiveUpdate.Example PACKAGE_NAME");
                // Exit codes keep wrong usage (2) apart from a failed update (1) and success (0).
                return 2;
            }

            // The shared appsettings.json is optional: when it is missing, the update gets an
            // empty configuration rather than an exception.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(AppDataHelper.AppSettings, optional: true)
                .Build();
            try
            {
                LinuxLiveUpdate.Update(configuration, args[0]);
                Console.WriteLine($"{args[0]} updated");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Update failed: {e.GetType().Name}: {e.Message}");
                return 1;
            }
        }
    }
}
