/*
 * Edits the GatewaySettings section of the app settings JSON file. With --enable or --disable it
 * sets IsEnabled, and with no arguments it prompts for host and port. Both paths parse the whole
 * file, create the section if needed, change their keys and write the file back indented.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Paths = lorviNia.Security.AppDataHelper;

internal class Program
{
    private const string GatewaySettingsSection = "GatewaySettings";

    private static void Main(string[] args)
    {
        // Any other first argument, or extra arguments, exit without touching the file.
        if (args.Length > 0)
        {
            if (args[0] == "--enable")
            {
                SetEnabledGateway(true);
                return;
            }

            if (args[0] == "--disable")
            {
                SetEnabledGateway(false);
            }

            return;
        }

        Console.WriteLine("Insert Gateway Connector address:");
        // At end of input, ReadLine gives null, so an empty string is stored instead.
        var host = Console.ReadLine() ?? string.Empty;

        Console.WriteLine("Insert Gateway Connector port:");
        var port = Console.ReadLine() ?? string.Empty;

        var configFile = JsonNode.Parse(File.ReadAllText(Paths.AppSettings));
        // Parse yields null when the file holds the JSON literal null.
        if (configFile == null)
        {
            Console.Error.WriteLine("Config file {0} is missing", Paths.AppSettings);
            return;
        }

        // A missing section, or one that is not an object, is replaced by an empty object.
        if (configFile[GatewaySettingsSection] is not JsonObject gatewaySettings)
        {
            gatewaySettings = new JsonObject();
            configFile[GatewaySettingsSection] = gatewaySettings;
        }

        gatewaySettings["Host"] = host;
        // Port is stored as a JSON string, not a number.
        gatewaySettings["Port"] = port;

        var serialized = configFile.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Paths.AppSettings, serialized);
    }

    private static void SetEnabledGateway(bool enabled)
    {
        var configFile = JsonNode.Parse(File.ReadAllText(Paths.AppSettings));
        if (configFile == null)
        {
            Console.Error.WriteLine("Config file {0} is missing", Paths.AppSettings);
            return;
        }

        if (configFile[GatewaySettingsSection] is not JsonObject gatewaySettings)
        {
            gatewaySettings = new JsonObject();
            configFile[GatewaySettingsSection] = gatewaySettings;
        }

        // Stored as a JSON boolean; Host and Port are left as they are.
        gatewaySettings["IsEnabled"] = enabled;

        var serialized = configFile.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Paths.AppSettings, serialized);
    }
}
