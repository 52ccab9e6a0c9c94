/*
 * SigningKeys creates two GnuPG keys once for the class in a temporary home. Each test signs a
 * small shell script with one of those keys into a per-test root tree, and can export the expected
 * public key as a keyring. It then writes appsettings and runs the example through the
 * repository's private-root helper. The script writes its arguments and proxy variables to a file.
 * Tests read that file and the process output to check signature checking, proxy choice, the
 * apt-get path and argument refusal.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using lorviNia.Security;

namespace Tests;

// Signing keys made once: the update's own key and another one.
public sealed class SigningKeys : IDisposable
{
    /// <summary>
    /// Used as GNUPGHOME for key generation, signing and exporting.
    /// </summary>
    public string Home { get; } = Directory.CreateTempSubdirectory().FullName;

    public SigningKeys()
    {
        // Batch generation with an empty passphrase, default algorithm and usage, and no expiry.
        // The two names are later used as the --local-user and --export ids.
        foreach (var name in new[] { "Torrelio", "Other" })
            LinuxLiveUpdateTests.Run(Home, "gpg", "--batch", "--passphrase", "", "--quick-gen-key", $"{name} <{name}@example.invalid>", "default", "default", "never");
    }

    public void Dispose()
    {
        // Stops the gpg-agent started for this home before the folder is deleted.
        LinuxLiveUpdateTests.Run(Home, "gpgconf", "--kill", "gpg-agent");
        Directory.Delete(Home, true);
    }
}

// Runs the example as a user would, inside a private mount namespace holding the systemd stand-ins and the fixtures.
public class LinuxLiveUpdateTests : IClassFixture<SigningKeys>, IDisposable
{
    /// <summary>
    /// Four levels above the test output folder, which is also what Example relies on to map the
    /// tests' output path onto another project.
    /// </summary>
    public static readonly string Repository = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    // an example runs from its own output folder, with its own dependencies
    public static string Example(string folder, string dll) => Path.Combine(Repository, folder, Path.GetRelativePath(Path.Combine(Repository, "tests"), AppContext.BaseDirectory), dll);
    /// <summary>
    /// Reassigned from the fixture each time a test instance is built. Only signing and exporting
    /// use it, never the update's own gpg.
    /// </summary>
    private static string GnupgHome = "";
    /// <summary>
    /// The per-test folder holds the root tree, the state folder, the script output and the
    /// update's gpg home.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public LinuxLiveUpdateTests(SigningKeys keys) => GnupgHome = keys.Home;

    private string Root => Path.Combine(_folder, "root");
    private string State => Path.Combine(_folder, "state");
    private string ScriptOutput => Path.Combine(_folder, "script-output");

    /// <summary>
    /// Returns the exit code together with stdout followed by stderr.
    /// </summary>
    public static (int ExitCode, string Output) Run(string gnupgHome, string program, params string[] args)
    {
        var start = new ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["GNUPGHOME"] = gnupgHome;
        using var process = Process.Start(start)!;
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up and
        // stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    private string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    // sign: false stores the script in a literal packet, with no signature
    private void SignedScript(string package, int exitCode = 0, string signer = "Torrelio", bool keyring = true, int seconds = 0, bool sign = true)
    {
        var script = Path.Combine(_folder, "torrelio-package.sh");
        // The script sleeps, writes "$*|$http_proxy|$https_proxy" to the output file, and exits
        // with the given code.
        File.WriteAllText(script, $"#!/bin/sh\nsleep {seconds}\necho \"$*|$http_proxy|$https_proxy\" > {ScriptOutput}\nexit {exitCode}\n");
        Directory.CreateDirectory(Path.Combine(Root, "etc/torrelio-packages", package));
        // The signed file is written to etc/torrelio-packages/<package>/torrelio-package.sig in
        // the root tree and wraps the whole script.
        Run(GnupgHome, "gpg", "--batch", "--yes", "--local-user", signer, "--output", Path.Combine(Root, "etc/torrelio-packages", package, "torrelio-package.sig"), sign ? "--sign" : "--store", script);
        if (keyring)
        {
            Directory.CreateDirectory(Path.Combine(Root, "usr/share/keyrings"));
            // Only the Torrelio public key is exported, so a script signed by Other cannot verify.
            Run(GnupgHome, "gpg", "--output", Path.Combine(Root, "usr/share/keyrings/torrelio.public"), "--export", "Torrelio");
        }
    }

    private (int ExitCode, string Output) Update(string package, string appSettings = "{}")
    {
        Write("etc/orbix/appsettings.json", appSettings);
        // The child inherits this variable, which tells it where to keep its state. It is cleared
        // in finally so later tests in this process do not inherit it.
        Environment.SetEnvironmentVariable("SYSTEMD_STANDIN_STATE", State);
        try
        {
            // the update's gpg gets a home of its own, as root's would be, without the signing keys
            var home = Directory.CreateDirectory(Path.Combine(_folder, "gnupg"));
            // private-root takes the root tree and then the command to run, with the package name
            // as the example's only argument.
            return Run(home.FullName, Path.Combine(Repository, "stubs/systemd/private-root"), Root, "dotnet", Example("lorviNia.LiveUpdate/example", "lorviNia.LiveUpdate.Example.dll"), package);
        }
        finally { Environment.SetEnvironmentVariable("SYSTEMD_STANDIN_STATE", null); }
    }

    /// <summary>
    /// True once the systemd helpers have left any file in the state folder.
    /// </summary>
    private bool AnythingRanThroughSystemd => Directory.Exists(State) && Directory.GetFiles(State).Length > 0;

    [Fact]
    public void Signed_script_runs_through_systemd_with_the_proxy_credentials_that_ProxyConfigureUtility_encrypted()
    {
        var key = CriptographyHelper.GenerateNewKey();
        // The key sits where the update reads it inside the root tree, so it can decrypt the
        // credentials below.
        Write("etc/orbix/data", key);
        SignedScript("agent");
        var settings = new JsonObject
        {
            ["ProxySettings"] = new JsonObject { ["IsEnabled"] = true, ["Host"] = "2001:db8::1", ["Port"] = "3128", ["Username"] = CriptographyHelper.Encrypt("dom\\user", key), ["Password"] = CriptographyHelper.Encrypt("p@ss:word", key) },
        };

        var (exitCode, output) = Update("agent", settings.ToJsonString());

        Assert.True(exitCode == 0, output);
        Assert.Contains("Good signature", output);
        Assert.Equal("install agent|http://dom%5cuser:p%40ss%3aword@[2001:db8::1]:3128|http://dom%5cuser:p%40ss%3aword@[2001:db8::1]:3128\n", File.ReadAllText(ScriptOutput));
    }

    /// <summary>
    /// With both enabled, the gateway URL is used and the proxy is ignored. With neither enabled,
    /// both variables are empty.
    /// </summary>
    [Theory]
    [InlineData("""{"GatewaySettings":{"IsEnabled":true,"Host":"gateway.local","Port":"8080"},"ProxySettings":{"IsEnabled":true,"Host":"proxy","Port":"3128"}}""", "http://gateway.local:8080")]
    [InlineData("""{"GatewaySettings":{"IsEnabled":false,"Host":"gateway","Port":"8080"},"ProxySettings":{"IsEnabled":false,"Host":"proxy","Port":"3128"}}""", "")]
    public void The_gateway_comes_before_the_proxy_and_neither_gives_no_proxy(string settings, string expected)
    {
        SignedScript("agent");

        var (exitCode, output) = Update("agent", settings);

        Assert.True(exitCode == 0, output);
        Assert.Equal($"install agent|{expected}|{expected}\n", File.ReadAllText(ScriptOutput));
    }

    [Fact]
    public void A_failing_script_a_foreign_signature_an_unsigned_script_and_a_missing_keyring_are_reported()
    {
        // an update that runs longer than ten seconds
        SignedScript("agent", exitCode: 3, seconds: 11);
        // The script's exit code 3 reaches the reported message.
        Assert.Contains("Update script failed. Error code: 3", Update("agent").Output);

        // Signed with the key that is not in the keyring.
        SignedScript("agent", signer: "Other");
        Assert.Contains("torrelio-package.sh has a invalid signature", Update("agent").Output);

        File.Delete(ScriptOutput);
        SignedScript("agent", sign: false);
        Assert.Contains("torrelio-package.sh has a invalid signature", Update("agent").Output);
        Assert.False(File.Exists(ScriptOutput));

        // The keyring is removed while the last signature file is still in place.
        File.Delete(Path.Combine(Root, "usr/share/keyrings/torrelio.public"));
        Assert.Contains("Can not verify torrelio-package.sh because the signing key is missing", Update("agent").Output);
    }

    [Fact]
    public void Without_a_signed_script_apt_get_upgrades_the_package()
    {
        // No signature file exists for hostname, so the update falls back to apt-get, whose log
        // lands in the state folder.
        var (exitCode, output) = Update("hostname");

        Assert.True(exitCode == 0, output);
        Assert.Contains("hostname updated", output);
        Assert.Contains("hostname is already the newest version", File.ReadAllText(Directory.GetFiles(State, "*.log").Single()));
    }

    /// <summary>
    /// A leading dash, a space in the package name, and a space in the proxy host must each be
    /// refused with exit code 1 before anything reaches systemd.
    /// </summary>
    [Theory]
    [InlineData("-agent", "{}")]
    [InlineData("my agent", "{}")]
    [InlineData("agent", """{"ProxySettings":{"IsEnabled":true,"Host":"proxy host","Port":"3128"}}""")]
    public void Arguments_that_would_split_or_pass_as_options_are_refused_before_systemd(string package, string settings)
    {
        SignedScript("agent");

        var (exitCode, output) = Update(package, settings);

        Assert.Equal(1, exitCode);
        Assert.Contains("Update failed: ArgumentException", output);
        Assert.False(AnythingRanThroughSystemd);
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
