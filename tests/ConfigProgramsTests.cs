/*
 * Runs the gateway and proxy configuration programs and checks the JSON they leave in the shared
 * settings file. Each test first puts a known settings file in place through SharedSettings. It
 * then runs a program in-process with scripted console input, or, for the hidden password, in a
 * child process under script. Finally it parses the file back. The SharedSettings collection keeps
 * these tests from running alongside others that write the same folder.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using lorviNia.Security;

namespace Tests;

[Collection("SharedSettings")]
public class ConfigProgramsTests
{
    /// <summary>
    /// Reads the file again on each call, so every assertion sees what the last program run wrote.
    /// </summary>
    private static JsonNode Settings() => JsonNode.Parse(File.ReadAllText(AppDataHelper.AppSettings))!;

    [Fact]
    public void Gateway_prompts_write_host_and_port_and_keep_other_keys()
    {
        // The unrelated Other key and the existing IsEnabled flag show that the program merges its
        // answers into the file rather than replacing it.
        using var _ = new SharedSettings("""{"Other":{"Key":1},"GatewaySettings":{"IsEnabled":true}}""");
        // The input answers the two prompts in order: host first, then port.
        var output = SharedSettings.Run("torrelio-gateway-config", "gateway.local\n8443\n");

        Assert.Contains("Insert Gateway Connector port:", output);
        var settings = Settings();
        Assert.Equal("gateway.local", (string?)settings["GatewaySettings"]!["Host"]);
        Assert.Equal("8443", (string?)settings["GatewaySettings"]!["Port"]);
        Assert.True((bool)settings["GatewaySettings"]!["IsEnabled"]!);
        Assert.Equal(1, (int)settings["Other"]!["Key"]!);
    }

    [Theory]
    [InlineData("torrelio-gateway-config", "GatewaySettings")]
    [InlineData("ProxyConfigureUtility", "ProxySettings")]
    public void Enable_and_disable_create_the_missing_section(string program, string section)
    {
        using var _ = new SharedSettings();
        // No input is needed because --enable asks nothing, and the "{}" settings have no section
        // yet, so the program must create it.
        SharedSettings.Run(program, "", "--enable");
        Assert.True((bool)Settings()[section]!["IsEnabled"]!);

        SharedSettings.Run(program, "", "--disable");
        Assert.False((bool)Settings()[section]!["IsEnabled"]!);
    }

    [Fact]
    public void Proxy_without_authentication_writes_no_credentials_and_no_key()
    {
        using var _ = new SharedSettings();
        // The trailing "n" declines authentication. The key file was deleted by SharedSettings and
        // must still be absent afterwards.
        SharedSettings.Run("ProxyConfigureUtility", "proxy.local\n3128\nn\n");

        var proxy = Settings()["ProxySettings"]!;
        Assert.Equal("proxy.local", (string?)proxy["Host"]);
        Assert.Equal("3128", (string?)proxy["Port"]);
        Assert.Equal("", (string?)proxy["Username"]);
        Assert.Equal("", (string?)proxy["Password"]);
        Assert.False(File.Exists(AppDataHelper.EncryptionKeysPath));
    }

    [Fact]
    public void Proxy_with_authentication_encrypts_user_and_hidden_password_with_a_new_key()
    {
        using var _ = new SharedSettings();
        // the password is read key by key, which needs a terminal: script gives the program one
        var program = Path.Combine(AppContext.BaseDirectory, "ProxyConfigureUtility.dll");
        // script -q runs quietly, -e returns the child's exit code, and -c gives the command, with
        // the typescript discarded to /dev/null.
        var start = new ProcessStartInfo("script", ["-qec", $"dotnet {program}", "/dev/null"]) { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        process.StandardInput.Write("proxy.local\n3128\ny\nalice\n");
        Thread.Sleep(2000);
        process.StandardInput.Write("secx\x7fret\r");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();

        Assert.Contains("****\b \b***", output);
        Assert.DoesNotContain("secret", output);
        // The key exists only because the program created it, since SharedSettings deleted any
        // earlier key file.
        var key = AppDataHelper.GetAppDatakey()!;
        var proxy = Settings()["ProxySettings"]!;
        Assert.Equal("alice", CriptographyHelper.Decrypt((string)proxy["Username"]!, key));
        Assert.Equal("secret", CriptographyHelper.Decrypt((string)proxy["Password"]!, key));
    }
}
