/*
 * Starts ManagementServer.dll as a child process on a loopback port and gathers its stdout lines
 * in a concurrent queue. Tests poll that queue with WaitFor, filter it with Requests, and post
 * operator commands over HTTP. StartAgentAsync sets up and starts the AgentSDK singleton against a
 * given address.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using FensaTra.SDK.Setup;

namespace Tests;

// Starts the management server stand-in on a free loopback port and keeps what it prints.
public sealed class ManagementServerStandIn : IDisposable
{
    private readonly Process _process;
    private readonly ConcurrentQueue<string> _lines = new();
    public string Address { get; }

    public ManagementServerStandIn(string? packages = null)
    {
        // Port 0 lets the system pick a free port. The listener is stopped at once so that the
        // server can bind the same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Without a packages folder, the server is given the test output folder.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ManagementServer.dll"), "--urls", Address, "--packages", packages ?? AppContext.BaseDirectory])
        { RedirectStandardOutput = true };
        _process = Process.Start(start)!;
        // The handler is attached before reading starts. A null Data marks the end of the stream.
        _process.OutputDataReceived += (_, line) => { if (line.Data != null) _lines.Enqueue(line.Data); };
        _process.BeginOutputReadLine();
        // The constructor blocks until the server prints "listening on", or throws after 30
        // seconds.
        WaitFor("listening on");
    }

    public string Output => string.Join("\n", _lines);

    public string[] Requests(string start) => _lines.Where(line => line.StartsWith(start)).ToArray();

    public string WaitFor(string fragment, int seconds = 30)
    {
        // Polls every 100 ms, so the default of 30 seconds allows 300 checks.
        for (var waited = 0; waited < seconds * 10; waited++)
        {
            // The queue is never cleared, so a matching line printed before this call also counts.
            if (_lines.FirstOrDefault(line => line.Contains(fragment)) is { } found)
                return found;
            Thread.Sleep(100);
        }

        throw new TimeoutException($"The stand-in printed no '{fragment}':\n{Output}");
    }

    /// <summary>
    /// Sends the body as JSON to Address/route and throws on a status that is not a success.
    /// </summary>
    public async Task OperatorAsync(string route, object body)
    {
        using var client = new HttpClient();
        (await client.PostAsJsonAsync($"{Address}/{route}", body)).EnsureSuccessStatusCode();
    }

    // StartAsync refuses a second start within a minute: each test is a new start
    public static Task<torrelioSmart.DesignPatterns.Results.Result<Exception, string>> StartAgentAsync(string serverAddress, string workFolder, Action<AgentSDKOptions>? configure = null)
    {
        // Resets the private static last-start time by reflection, so StartAsync's one-minute
        // check lets this start through.
        typeof(AgentSDK).GetField("_lastStartCall", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, DateTime.MinValue);
        var setup = AgentSDK.Instance.Setup(options =>
        {
            AgentSdkSetupTests.Options(options, serverAddress, workFolder);
            // No retries, so a failed request surfaces at once.
            options.SetRequestRetry(0);
            options.SetHttpClientFactory(null!);
            // The caller's changes run last, so they can override the settings above.
            configure?.Invoke(options);
        }, false);
        Assert.True(setup.IsSuccess);
        return AgentSDK.Instance.StartAsync("tenant-a", "organization-a");
    }

    public void Dispose()
    {
        // Waits after killing so the process is gone before the test moves on.
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }
}
