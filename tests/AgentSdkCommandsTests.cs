using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using FensaTra.SDK;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Agent.Models;
using FensaTra.SDK.Modules.Agent.Tasks;
using FensaTra.SDK.Modules.Event.Api.Options;
using FensaTra.SDK.Modules.LiveUpdate;
using FensaTra.SDK.Modules.Logs.Model;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Setup;

namespace Tests;

// Server commands sent through the stand-in's operator route, and the background tasks driven one tick at a time.
[Collection("AgentSDK")]
public class AgentSdkCommandsTests : IDisposable
{
    private readonly string _workFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly ManagementServerStandIn _server = new(AppContext.BaseDirectory);

    /// <summary>
    /// The container is reached by reflection on a private field, so renaming _container makes
    /// every use of it throw a NullReferenceException at the null-forgiving operator.
    /// </summary>
    private static SDKContainer Container => (SDKContainer)typeof(AgentSDK).GetField("_container", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(AgentSDK.Instance)!;

    // what the task's timer does when it fires
    private static Task Tick(BaseTask task) => (Task)typeof(BaseTask).GetMethod("CallAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(task, null)!;

    private async Task<string> StartAsync(Action<AgentSDKOptions>? configure = null)
    {
        var start = await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder, configure);
        Assert.True(start.IsSuccess, start.IsFailure ? start.Failure.ToString() : null);
        _server.WaitFor($"hub: agent connected {start.Success}");
        return start.Success;
    }

    /// <summary>
    /// The method posts to operator/send, which forwards each argument as a JsonElement. With no
    /// extra arguments, params gives an empty array and the hub method is called without
    /// parameters.
    /// </summary>
    private Task SendAsync(string method, params object[] arguments) => _server.OperatorAsync("operator/send", new { method, arguments });

    [Fact]
    public async Task LogConfigUpdated_applies_the_level_the_server_has_for_the_agent()
    {
        var token = await StartAsync();
        AgentSDK.Log.Debug("Spooler queue depth {Depth}", 1);

        await _server.OperatorAsync($"operator/agents/{token}/settings", new { level = "Debug" });
        await SendAsync("LogConfigUpdated");
        _server.WaitFor("GET /v1/agentservices/logs");
        _server.WaitFor("Log config has been updated successfully");
        AgentSDK.Log.Debug("Spooler queue depth {Depth}", 2);

        _server.WaitFor("Spooler queue depth 2");
        // Depth 1 was logged while the level was still Information, so it must be absent even
        // though depth 2 has arrived.
        Assert.DoesNotContain("Spooler queue depth 1", _server.Output);

        // an update that finds no settings held, as after Reset, still applies
        Assert.True(AgentSDK.Instance.Reset().IsSuccess);
        FileCacheManager.Get<SDKRemoteSettings>(true);
        Assert.True(Container.RemoteSettingsService.UpdateLogRemoteSettings(true, LoggingLevelEnum.Information, 10, 1000).IsSuccess);
    }

    [Fact]
    public async Task AgentHasBeenRemoved_suspends_the_agent_once_the_server_marks_it_removed()
    {
        // a start that fails with the server down is tried again later
        var down = true;
        var failed = await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder, options => options.SetHttpClientFactory(new AnsweringFactory(request =>
            down && request.RequestUri!.AbsolutePath == "/v1/agentservices/settings" ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) : null)));
        Assert.IsType<FensaTra.SDK.Common.Exceptions.ServiceUnavailableException>(failed.Failure);
        down = false;
        // Resetting the private static last-start time to DateTime.MinValue stops the next
        // StartAsync from being taken as a repeated start, which the start tests show fails with
        // LoopWarningException.
        typeof(AgentSDK).GetField("_lastStartCall", BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, DateTime.MinValue);
        var token = (await AgentSDK.Instance.StartAsync("tenant-a", "organization-a")).Success;
        _server.WaitFor($"hub: agent connected {token}");
        await SendAsync("AgentHasBeenRemoved");
        _server.WaitFor("{ListenerName} has been called");
        // The failed start's settings request was answered by the factory, so both of these came
        // after it: one from the successful start and one from the listener checking whether the
        // agent is removed. With removed still false, the hub stays connected.
        Assert.Equal(2, _server.Requests("GET /v1/agentservices/settings").Length);
        Assert.DoesNotContain("hub: agent disconnected", _server.Output);

        await _server.OperatorAsync($"operator/agents/{token}/settings", new { removed = true });
        await SendAsync("AgentHasBeenRemoved");
        _server.WaitFor($"hub: agent disconnected {token}");
        var logFile = Directory.GetFiles(Path.Combine(_workFolder, "logs")).Single();
        // The loop polls the log file up to 100 times at 100 ms, so at most about 10 s, until the
        // listener's handler has written its last line.
        for (var waited = 0; waited < 100 && !File.ReadAllText(logFile).Contains("by the AgentHasBeenRemovedListener"); waited++) await Task.Delay(100);
        await AgentSDK.Event.SendAsync(new PrinterEvent("HP-4th-floor", 1001));
        AgentSDK.Log.Warning("Printer {PrinterName} is low on toner", "HP-4th-floor");
        AgentSDK.Log.Error("Printer {PrinterName} is offline", "HP-4th-floor");
        // Disposing the logger flushes every sink before the file and the server output are read.
        AgentSDK.Log.Dispose();

        Assert.Empty(_server.Requests("POST /v1/events"));
        Assert.DoesNotContain("is offline", _server.Output);
        var log = File.ReadAllText(logFile);
        Assert.Contains("[ERR] Printer HP-4th-floor is offline", log);
        // Only the error line reaches the file, so the warning is absent.
        Assert.False(log.Contains("low on toner"), log);
        Assert.Contains("by the AgentHasBeenRemovedListener", log); // its handler ran to the end, once
    }

    [Fact]
    public async Task AgentUpdate_downloads_the_package_or_lets_OnDownloading_do_it_and_hands_it_to_OnUpdating()
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "printer-agent-2.0.0.zip"), "package 2.0.0");
        var updates = new List<string>();
        LiveUpdateConfiguration? liveUpdate = null;
        // The built configuration is kept so the test can later swap its file path factory and
        // download callback on the running agent.
        await StartAsync(options => options.AddLiveUpdate(update => liveUpdate = update
            .SaveFileAs((name, version) => Path.Combine(_workFolder, "updates", $"{name}-{version}.zip"))
            .OnUpdating(path =>
            {
                // The callback may run on a thread other than the test's, so updates is locked
                // both here and while it is read.
                lock (updates) updates.Add(path + ": " + File.ReadAllText(path));
                return Task.CompletedTask;
            }).Build()));
        async Task UpdateAsync(string version, int expectedUpdates)
        {
            await SendAsync("AgentUpdate", "printer-agent", new { packageName = "printer-agent", packageVersion = version });
            // The loop polls up to 10 s for the count and returns quietly on timeout, so the
            // assertions after each call decide the result. With an expectation of 0, it returns
            // at once.
            for (var waited = 0; updates.Count < expectedUpdates && waited < 100; waited++) await Task.Delay(100);
        }

        await UpdateAsync("9.9.9", 0);
        _server.WaitFor("cancelling the update");
        await UpdateAsync("2.0.0", 1);
        Assert.Equal([$"{_workFolder}/updates/printer-agent-2.0.0.zip: package 2.0.0"], updates);

        // a bare file name is saved in the current folder
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "printer-agent-2.1.0.zip"), "package 2.1.0");
        // A relative path from the factory is used as is, so the file lands in the current folder
        // and the callback gets the bare name.
        liveUpdate!.FilePathFactory = (name, version) => $"{name}-{version}-saved.zip";
        await UpdateAsync("2.1.0", 2);
        Assert.Equal("printer-agent-2.1.0-saved.zip: package 2.1.0", updates.Last());

        var ownPackage = Path.Combine(_workFolder, "own.zip");
        File.WriteAllText(ownPackage, "downloaded by the agent");
        liveUpdate!.OnDownloadCallback = info => Task.FromResult(ownPackage);
        await UpdateAsync("3.0.0", 3);
        Assert.Equal($"{ownPackage}: downloaded by the agent", updates.Last());
        Assert.Empty(_server.Requests("GET /v1/liveupdates/packages/printer-agent/3.0.0"));
    }

    [Fact]
    public async Task Generic_listeners_take_a_command_with_and_without_a_parameter()
    {
        var withParameter = new TaskCompletionSource<object>();
        var withoutParameter = new TaskCompletionSource();
        await StartAsync(options => options
            .AddGenericListeners(new GenericListenerParams("PrintTestPage", parameter => withParameter.SetResult(parameter)))
            .AddGenericListeners(new GenericListenerParams("Ping", () => withoutParameter.SetResult())));

        await SendAsync("PrintTestPage", new { copies = 2 });
        await SendAsync("Ping");

        Assert.Equal("{\"copies\":2}", (await withParameter.Task.WaitAsync(TimeSpan.FromSeconds(10))).ToString());
        await withoutParameter.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Service_commands_run_systemctl_through_sudo_then_tell_the_server()
    {
        var state = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo(Path.Combine(LinuxLiveUpdateTests.Repository, "stubs/systemd/private-root"),
            [_workFolder, "dotnet", LinuxLiveUpdateTests.Example("FensaTra.SDK/example", "FensaTra.SDK.Example.dll"), _server.Address, _workFolder])
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment["SYSTEMD_STANDIN_STATE"] = state;
        using var agent = Process.Start(start)!;
        _server.WaitFor("hub: agent connected");

        await SendAsync("AgentRestart", "example-agent");
        _server.WaitFor("PUT /v1/agentservices/heartbeat");
        await SendAsync("AgentStart", "example-agent;reboot");
        _server.WaitFor("Unable to start service");
        await SendAsync("AgentStart", "");
        _server.WaitFor("Too few arguments.");
        await SendAsync("AgentStart", "example-agent");
        await SendAsync("AgentStop", "example-agent");
        // The stop waits up to 60 instead of the default, and the service must answer with
        // notify-to-start before the process is ended.
        _server.WaitFor("PUT /v1/agentservices/notify-to-start", 60);
        // A line on standard input goes to the process, then the test waits for it to exit so the
        // services file is complete before it is read.
        agent.StandardInput.WriteLine();
        agent.WaitForExit();

        Assert.Equal(["restart -", "start example-agent", "stop -"], File.ReadAllLines(Path.Combine(state, "services")));
        Directory.Delete(state, true);
    }

    [Fact]
    public async Task SendHeartbeatTask_raises_a_short_frequency_follows_a_changed_one_and_skips_a_call_too_soon()
    {
        await StartAsync();
        var settings = FileCacheManager.Get<SDKRemoteSettings>().Success;
        // A stored 5 minutes is below the task's 10-minute period. After the first tick the cache
        // holds 10, so the shorter value is raised to the period.
        settings.HeartBeatFrequencyInMinutes = 5;
        FileCacheManager.Set(settings);
        using var task = new SendHeartbeatTask(Container.ServerApi, Container.FileService, TimeSpan.FromMinutes(10));

        await Tick(task);
        Assert.Equal(10, FileCacheManager.Get<SDKRemoteSettings>(true).Success.HeartBeatFrequencyInMinutes);
        Assert.Single(_server.Requests("PUT /v1/agentservices/heartbeat"));

        // The second tick comes straight after the first, so it sends no heartbeat. The third
        // tick, after the change to 20, also sends none but moves the timer period to 20 minutes.
        await Tick(task);
        settings.HeartBeatFrequencyInMinutes = 20;
        FileCacheManager.Set(settings);
        await Tick(task);

        Assert.Single(_server.Requests("PUT /v1/agentservices/heartbeat"));
        Assert.Equal(TimeSpan.FromMinutes(20), typeof(BaseTask).GetField("_timerPeriod", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(task));
    }

    [Fact]
    public async Task SendEventBufferTask_sends_the_buffered_events_as_one_batch_and_keeps_them_when_it_fails()
    {
        await StartAsync();
        var settings = FileCacheManager.Get<SDKRemoteSettings>().Success;
        // The stored 15 is below the task's 30-minute period, so the tick raises it to 30, the
        // same as in the heartbeat test.
        settings.BufferEventsFrequencyInMinutes = 15;
        FileCacheManager.Set(settings);
        Container.EventBuffer.WriteBufferFile(new AgentSendEventOptions(new PrinterEvent("HP-4th-floor", 1001), "PrinterAgent"));
        Container.EventBuffer.WriteBufferFile(new AgentSendEventOptions(new PrinterEvent("Kyocera-lobby", 1002), "PrinterAgent"));
        var buffer = Path.Combine(_workFolder, "events");
        var truncated = Path.Combine(buffer, "truncated.txt");
        // The file holds cut-off JSON that cannot be read as an event, so it should stay in the
        // buffer folder.
        File.WriteAllText(truncated, "{\"eventCode\":10");

        using (var task = new SendEventBufferTask(Container.EventBuffer, Container.FileService, Container.ServerApi, TimeSpan.FromMinutes(30)))
            await Tick(task);

        Assert.Equal(30, FileCacheManager.Get<SDKRemoteSettings>(true).Success.BufferEventsFrequencyInMinutes);
        Assert.Contains("Kyocera-lobby", Assert.Single(_server.Requests("POST /v1/events/batch")));
        // Both valid events went in one batch and their files were deleted, while the unreadable
        // file stays.
        Assert.Equal([truncated], Directory.GetFiles(buffer));

        _server.Dispose();
        Container.EventBuffer.WriteBufferFile(new AgentSendEventOptions(new PrinterEvent("HP-4th-floor", 1003), "PrinterAgent"));
        using (var task = new SendEventBufferTask(Container.EventBuffer, Container.FileService, Container.ServerApi, TimeSpan.FromMinutes(30)))
            await Tick(task);
        // With the server gone the batch fails, so the new event's file is kept beside the
        // truncated one, giving 2 files.
        Assert.Equal(2, Directory.GetFiles(buffer).Length);
    }

    [Fact]
    public async Task GetRemoteSettingsTask_restarts_the_log_sink_and_the_hub_on_new_endpoints()
    {
        using var newServer = new ManagementServerStandIn();
        var endpoints = _server.Address;
        // The lambda captures endpoints, so each endpoints request reads its current value. Only
        // the log and hub endpoints move to the new server; the SDK API stays on the first.
        await StartAsync(options => options.SetHttpClientFactory(new AnsweringFactory(request => request.RequestUri!.AbsolutePath != "/v1/endpoints" ? null
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($"{{\"sdkApiEndPoint\":\"{_server.Address}/\",\"logsApiEndPoint\":\"{endpoints}/\",\"signalRApiEndpoint\":\"{endpoints}/\"}}") })));

        endpoints = newServer.Address;
        using var task = new GetRemoteSettingsTask(Container.RemoteSettingsService, TimeSpan.FromHours(6));
        await Tick(task);
        AgentSDK.Log.Warning("Printer {PrinterName} is low on toner", "HP-4th-floor");

        // One settings request from the start and one from the tick, both on the first server
        // because the SDK API endpoint stays there.
        Assert.Equal(2, _server.Requests("GET /v1/agentservices/settings").Length);
        newServer.WaitFor("hub: agent connected");
        newServer.WaitFor("is low on toner");
    }

    [Fact]
    public async Task A_stopped_hub_connection_is_not_tried_again()
    {
        await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder, options => options.SetHttpClientFactory(new AnsweringFactory(request => request.RequestUri!.AbsolutePath != "/v1/endpoints" ? null
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent($"{{\"sdkApiEndPoint\":\"{_server.Address}/\",\"logsApiEndPoint\":\"{_server.Address}/\",\"signalRApiEndpoint\":\"http://127.0.0.1:9/\"}}") })));
        _server.WaitFor("An instability occurred");

        await WebSocketExtension.StopConnectionAsync();
        await Task.Delay(TimeSpan.FromSeconds(35)); // the next try would come 30 seconds after the first

        // After stopping, no second instability line arrives within the 35 s, so exactly one
        // rendered message is in the output.
        Assert.Single(Regex.Matches(_server.Output, "\"RenderedMessage\":\"An instability occurred"));
    }

    /// <summary>
    /// The server is disposed before the work folder is deleted.
    /// </summary>
    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_workFolder, true);
    }
}
