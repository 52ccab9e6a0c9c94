/*
 * Console tool that stores proxy settings in the ProxySettings section of the app settings JSON.
 * With a --enable or --disable argument it only flips that section's IsEnabled flag; with no
 * arguments it prompts for host, port and optional credentials and writes them there. When
 * credentials are given, a fresh key encrypts both, and the key is saved to its own file after the
 * settings. Both paths parse the whole file, create the section if it is absent, and rewrite the
 * file indented.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Paths = lorviNia.Security.AppDataHelper;
using lorviNia.Security;

const string ProxySettingsSection = "ProxySettings";

// check arguments to setup the proxy
if (args.Length > 0) 
{
    if (args[0] == "--enable")
    {
        SetEnabledProxy(true);
    }
    else if (args[0] == "--disable")
    {
        SetEnabledProxy(false);
    }

    // Any other first argument also ends here, so the file is left unchanged.
    return;
}

Console.WriteLine("Insert proxy address:");
var proxyHost = Console.ReadLine() ?? string.Empty;

Console.WriteLine("Insert proxy port:");
var proxyPort = Console.ReadLine() ?? string.Empty;


var proxyUsername = string.Empty;
var proxyPassword = string.Empty;

Console.WriteLine("Use authentication? [y/n]");
var useAuthentication = Console.ReadLine() ?? string.Empty;

// An empty key marks that no authentication was chosen; the key-file write at the end checks for
// this.
string encryptionKey = string.Empty;
if (useAuthentication.Equals("y", StringComparison.OrdinalIgnoreCase))
{
    encryptionKey = CriptographyHelper.GenerateNewKey();

    Console.WriteLine("Insert proxy user:");
    proxyUsername = Console.ReadLine() ?? string.Empty;
    proxyUsername = CriptographyHelper.Encrypt(proxyUsername, encryptionKey);

    Console.WriteLine("Insert proxy password:");

    ConsoleKeyInfo key;
    // Enter is a control character, so it ends the loop without being added; Backspace on an empty
    // password also counts as control and is ignored.
    do
    {
        key = Console.ReadKey(true); // read key without prints

        if (key.Key == ConsoleKey.Backspace && proxyPassword.Length > 0)
        {
            Console.Write("\b \b"); // remove char and clean console
            proxyPassword = proxyPassword[0..^1];
        }
        else if (!char.IsControl(key.KeyChar))
        {
            Console.Write("*");
            proxyPassword += key.KeyChar;
        }
    }
    while (key.Key != ConsoleKey.Enter);

    Console.WriteLine("Configuration done. Please restart the services");

    proxyPassword = CriptographyHelper.Encrypt(proxyPassword, encryptionKey);
}

var configurations = JsonNode.Parse(File.ReadAllText(Paths.AppSettings));

if (configurations == null)
{
    Console.Error.WriteLine("Config file {0} is missing", Paths.AppSettings);
    return;
}

var proxyConfigs = configurations[ProxySettingsSection] as JsonObject;
// A section that exists but is not a JSON object also yields null here and is replaced by an empty
// object.
if (proxyConfigs is null)
{
    proxyConfigs = new JsonObject();
    configurations[ProxySettingsSection] = proxyConfigs;
}

// Without authentication, Username and Password become empty strings, overwriting earlier
// credentials, while IsEnabled keeps its value.
proxyConfigs["Host"] = proxyHost;
proxyConfigs["Port"] = proxyPort;
proxyConfigs["Username"] = proxyUsername;
proxyConfigs["Password"] = proxyPassword;

var outputJson = configurations.ToJsonString(new JsonSerializerOptions
{
    WriteIndented = true
});

File.WriteAllText(Paths.AppSettings, outputJson);

// save the encryption key
if (!string.IsNullOrWhiteSpace(encryptionKey))
{
    File.WriteAllText(Paths.EncryptionKeysPath, encryptionKey);
}

// Changes only IsEnabled, leaving host, port and credentials as stored.
static void SetEnabledProxy(bool enabled)
{
    var configurations = JsonNode.Parse(File.ReadAllText(Paths.AppSettings));

    if (configurations == null)
    {
        Console.Error.WriteLine("Config file {0} is missing", Paths.AppSettings);
        return;
    }

    var proxyConfigs = configurations[ProxySettingsSection] as JsonObject;
    if (proxyConfigs is null)
    {
        proxyConfigs = new JsonObject();
        configurations[ProxySettingsSection] = proxyConfigs;
    }

    proxyConfigs["IsEnabled"] = enabled;

    var outputJson = configurations.ToJsonString(new JsonSerializerOptions
    {
        WriteIndented = true
    });

    File.WriteAllText(Paths.AppSettings, outputJson);
}
