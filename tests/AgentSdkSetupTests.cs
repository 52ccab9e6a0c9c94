/*
 * These tests check AgentSDK.Setup and the start preconditions on fresh instances made through the
 * private constructor, plus the Linux environment helper. Options applies a valid value for every
 * setting, and each broken case then overrides one of them, so a failure can only come from that
 * option. The collection definition turns off parallel runs for every class in the AgentSDK
 * collection.
 */
using System.Text.RegularExpressions;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper;
using FensaTra.SDK.Setup;
using torrelio.SharedKernel.Exceptions;

namespace Tests;

// AgentSDK is a singleton over static settings: its tests run one at a time.
[CollectionDefinition("AgentSDK", DisableParallelization = true)]
public class AgentSdkCollection { }

[Collection("AgentSDK")]
public class AgentSdkSetupTests : IDisposable
{
    private readonly string _workFolder = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The log file is set to 2 MiB with 10 kept files. The broken cases show the bounds: 1 MiB
    /// minus one byte and 5001 kept files are both refused.
    /// </summary>
    public static void Options(AgentSDKOptions options, string serverAddress, string workFolder) => options
        .SetServerAddress(serverAddress)
        .SetWorkFolder(workFolder)
        .SetAgentDisplayName("Printer agent")
        .SetServiceName("printer-agent")
        .SetModule("Printing")
        .SetAgentType("PrinterAgent")
        .SetHostType("Server")
        .SetVersion("1.2.3")
        .SetIdentityScopes("agents")
        .SetLoggingFileConfig(2 * 1024 * 1024, retainedFileCountLimit: 10);

    /// <summary>
    /// The private constructor gives a new instance with no Setup done, apart from the
    /// AgentSDK.Instance singleton.
    /// </summary>
    private static AgentSDK NewAgentSDK() => (AgentSDK)Activator.CreateInstance(typeof(AgentSDK), nonPublic: true)!;

    [Fact]
    public void Setup_with_every_required_option_succeeds_and_the_log_writes_into_the_work_folder()
    {
        var result = AgentSDK.Instance.Setup(options => Options(options, "http://127.0.0.1:9", _workFolder), false);

        Assert.True(result.IsSuccess, result.IsFailure ? result.Failure.Message : null);
        AgentSDK.Log.Error("Printer {PrinterName} is offline", "HP-4th-floor");
        AgentSDK.Log.Information("not at the file's level");
        // Disposing flushes the file sink before reading. The Information line is below the file's
        // level and must not appear.
        AgentSDK.Log.Dispose();
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(_workFolder, "logs")).Single());
        Assert.True(Regex.IsMatch(log, @"\[ERR\] Printer HP-4th-floor is offline"), log);
        Assert.DoesNotContain("not at the file's level", log);
    }

    /// <summary>
    /// Each row pairs one broken setter with the failure type expected. /proc/version is a file, so
    /// no folder can be made under it, and an ftp address is refused for its scheme.
    /// </summary>
    public static TheoryData<Action<AgentSDKOptions>, Type> BrokenOptions => new()
    {
        { o => o.SetAgentDisplayName(""), typeof(NullOrEmptyException) },
        { o => o.SetIdentityScopes(null!), typeof(NullOrEmptyException) },
        { o => o.SetServiceName("printer/agent"), typeof(torrelio.SharedKernel.Exceptions.ArgumentException) },
        { o => o.SetVersion("release 1.2.3"), typeof(torrelio.SharedKernel.Exceptions.ArgumentException) },
        { o => o.SetLoggingFileConfig(2 * 1024 * 1024, retainedFileCountLimit: 5001), typeof(OutOfRangeException) },
        { o => o.SetLoggingFileConfig(1024 * 1024 - 1), typeof(OutOfRangeException) },
        { o => o.SetWorkFolder("/proc/version/agent"), typeof(torrelio.SharedKernel.Exceptions.IOException) },
        { o => o.SetServerAddress("ftp://127.0.0.1"), typeof(torrelio.SharedKernel.Exceptions.ArgumentException) },
    };

    [Theory]
    [MemberData(nameof(BrokenOptions))]
    public void Setup_refuses_each_broken_option_on_its_own(Action<AgentSDKOptions> breakOption, Type expected)
    {
        var result = NewAgentSDK().Setup(options =>
        {
            Options(options, "http://127.0.0.1:9", _workFolder);
            breakOption(options);
        }, false);

        Assert.True(result.IsFailure);
        Assert.IsType(expected, result.Failure);
    }

    [Fact]
    public async Task StartAsync_needs_Setup_first_and_then_the_authentication_properties()
    {
        var sdk = NewAgentSDK();
        // Before Setup, both StartAsync and GetAgentToken report SetupNotCalledException.
        Assert.IsType<SetupNotCalledException>((await sdk.StartAsync()).Failure);
        Assert.IsType<SetupNotCalledException>(sdk.GetAgentToken().Failure);

        Assert.True(sdk.Setup(options => Options(options, "http://127.0.0.1:9", _workFolder), false).IsSuccess);
        var result = await sdk.StartAsync();

        // After Setup, StartAsync with no tenant or organization fails with error code "3000".
        Assert.IsType<AuthPropertiesNotSetupException>(result.Failure);
        Assert.Equal("3000", ((BusinessException)result.Failure).ErrorCode);
    }

    [Fact]
    public void EnvironmentSettings_on_Linux_reports_the_machine_as_registration_sends_it()
    {
        var environment = EnvironmentSettings.Instance;

        Assert.IsType<LinuxEnvironmentSettingsHelper>(environment);
        // product_uuid is preferred and /etc/machine-id is the fallback; Guid.Parse accepts either
        // text once trimmed.
        var machineId = File.Exists("/sys/class/dmi/id/product_uuid") ? File.ReadAllText("/sys/class/dmi/id/product_uuid") : File.ReadAllText("/etc/machine-id");
        var busyUntil = DateTime.UtcNow.AddSeconds(4);
        // One LongRunning task per processor spins on a dedicated thread for 4 s, so the CPU
        // readings taken meanwhile should fall within 50 to 100 percent.
        foreach (var _ in Enumerable.Range(0, Environment.ProcessorCount))
            Task.Factory.StartNew(() => { while (DateTime.UtcNow < busyUntil) { } }, TaskCreationOptions.LongRunning);
        // the older helper too: it falls back to /etc/machine-id, and both measure the load, here every processor busy
        foreach (var helper in new EnvironmentSettings[] { environment, new LinuxEnviromentSettingsHelper() })
        {
            Assert.Equal(Guid.Parse(machineId.Trim()), helper.GetMachineId());
            Assert.InRange(int.Parse(helper.GetCPUInUse().TrimEnd(' ', '%')), 50, 100);
        }
        var memTotalKb = double.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value);
        // MemTotal is in kB and is divided twice by 1024 before rounding; for example, 16303488 kB
        // gives 15.55, which shows as "16 GB".
        Assert.Equal($"{Math.Round(memTotalKb / 1024 / 1024)} GB", environment.GetRamMemory());
        Assert.Matches(@"^\d+ GB$", environment.GetDisk());
        Assert.NotNull(environment.GetProcessor());
        Assert.Contains("Unix", environment.GetOSName());
        var addresses = environment.GetIpAddress();
        Assert.NotEmpty(addresses);
        Assert.DoesNotContain(addresses, System.Net.IPAddress.IsLoopback);
        // Each MAC address must be uppercase hex pairs joined by colons.
        Assert.All(environment.GetMacAddress(), mac => Assert.Matches("^([0-9A-F]{2}:)+[0-9A-F]{2}$", mac));
    }

    public void Dispose() => Directory.Delete(_workFolder, true);
}
