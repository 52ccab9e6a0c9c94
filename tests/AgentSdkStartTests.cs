using System.Net;
using System.Text;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Modules.Event;
using FensaTra.SDK.Modules.LiveUpdate;
using FensaTra.SDK.Setup;

namespace Tests;

/// <summary>
/// The occurrence time defaults to now, and the criticality is always Warning.
/// </summary>
public class PrinterEvent(string printerName, int eventCode, DateTimeOffset? occurred = null) : EventBase(occurred ?? DateTimeOffset.UtcNow, CriticalityEnum.Warning, eventCode)
{
    public override string FillRawData() => $"{{\"printer\":\"{printerName}\"}}";
}

// Answers some routes itself, as a caller's own IHttpClientFactory may, and hands the others to the stand-in.
public class AnsweringFactory(Func<HttpRequestMessage, HttpResponseMessage?> answer) : IHttpClientFactory
{
    public HttpClient CreateClient(string name) => new(new Answering(answer) { InnerHandler = new HttpClientHandler() });

    private class Answering(Func<HttpRequestMessage, HttpResponseMessage?> answer) : DelegatingHandler
    {
        /// <summary>
        /// A null answer lets the request go on to a real HttpClientHandler, so only the routes a
        /// test picks are answered here.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => answer(request) is { } response ? Task.FromResult(response) : base.SendAsync(request, cancellationToken);
    }

    public static HttpResponseMessage Errors(HttpStatusCode status, string code, string message)
        => new(status) { Content = new StringContent($"{{\"errors\":[{{\"errorCode\":\"{code}\",\"errorMessage\":\"{message}\"}}]}}", Encoding.UTF8, "application/json") };
}

[Collection("AgentSDK")]
public class AgentSdkStartTests : IDisposable
{
    private readonly string _workFolder = Directory.CreateTempSubdirectory().FullName;
    private readonly ManagementServerStandIn _server = new();
    private string SettingsFolder => Path.Combine(_workFolder, "settings");

    [Fact]
    public async Task Start_registers_the_agent_and_reaches_every_route_then_Reset_makes_it_register_again()
    {
        var result = await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder, options => options.SetWorkFolder(_workFolder).ParentToken = "");
        Assert.True(result.IsSuccess, result.IsFailure ? result.Failure.ToString() : null);

        Assert.Equal(result.Success, AgentSDK.Instance.GetAgentToken().Success);
        var registration = _server.WaitFor("POST /v1/auth");
        Assert.Contains("\"tenantName\":\"tenant-a\"", registration);
        // an empty parent token is sent as none
        Assert.Contains("\"parentToken\":null", registration);
        Assert.Contains("\"parentToken\":null", _server.WaitFor("PUT /v1/agentservices {"));
        foreach (var request in new[] { "GET /v1/endpoints  -> 200", "GET /v1/agentservices/settings  -> 200", "PUT /v1/agentservices {", $"hub: agent connected {result.Success}", "POST /v1/loggings" })
            _server.WaitFor(request);
        Assert.Equal(["sdk-auth-settings", "sdk-remote-settings"], Directory.GetFiles(SettingsFolder).Select(Path.GetFileName).Order());

        // A second start straight after a successful one is refused with LoopWarningException.
        Assert.IsType<LoopWarningException>((await AgentSDK.Instance.StartAsync("tenant-a", "organization-a")).Failure);

        // Reset deletes both settings files, so the token is gone and the next start registers
        // again with a new token, making two auth requests.
        Assert.True(AgentSDK.Instance.Reset().IsSuccess);
        Assert.Empty(Directory.GetFiles(SettingsFolder));
        Assert.IsType<UnauthenticatedAgentException>(AgentSDK.Instance.GetAgentToken().Failure);
        var again = await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder);
        Assert.NotEqual(result.Success, again.Success);
        Assert.Equal(2, _server.Requests("POST /v1/auth").Length);
    }

    [Fact]
    public async Task Events_reach_the_server_and_are_buffered_to_files_when_it_is_down()
    {
        Assert.True((await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder)).IsSuccess);

        // A fixed occurrence time makes the serialized offset field exact.
        await AgentSDK.Event.SendAsync(new PrinterEvent("HP-4th-floor", 1001, new DateTimeOffset(2026, 3, 2, 8, 30, 0, TimeSpan.Zero)));
        await AgentSDK.Event.SendBatchAsync([new PrinterEvent("HP-4th-floor", 1002), new PrinterEvent("Kyocera-lobby", 1003)]);
        var sent = _server.WaitFor("POST /v1/events {");
        Assert.EndsWith("-> 200", sent);
        Assert.Contains("\"occurenceDateOffSet\":\"2026-03-02T08:30:00+00:00\"", sent);
        Assert.Contains("\\u0022Kyocera-lobby\\u0022", _server.WaitFor("POST /v1/events/batch"));

        // Once the server is gone, each event gets its own buffer file, including each event of
        // the batch, which gives 3 files.
        _server.Dispose();
        await AgentSDK.Event.SendAsync(new PrinterEvent("HP-4th-floor", 1004));
        await AgentSDK.Event.SendBatchAsync([new PrinterEvent("HP-4th-floor", 1005), new PrinterEvent("HP-4th-floor", 1006)]);
        var buffered = Directory.GetFiles(Path.Combine(_workFolder, "events")).Select(File.ReadAllText).ToArray();
        Assert.Equal(3, buffered.Length);
        Assert.Contains(buffered, text => text.Contains("\"eventCode\":1004"));
    }

    [Fact]
    public async Task Log_lines_at_or_above_the_level_reach_the_server_with_the_agent_properties()
    {
        var token = (await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder)).Success;

        AgentSDK.Log.Debug("Spooler queue depth {Depth}", 7);
        AgentSDK.Log.Warning("Printer {PrinterName} is low on toner", "HP-4th-floor");
        var posted = _server.WaitFor("is low on toner");

        foreach (var property in new[] { "\"AgentDisplayName\":\"Printer agent\"", "\"Module\":\"Printing\"", "\"TenantName\":\"tenant-a\"", "\"OrganizationId\":\"organization-a\"", $"\"AgentToken\":\"{token}\"", "\"ModuleId\":", "\"MachineId\":", "\"MachineName\":" })
            Assert.Contains(property, posted);
        Assert.DoesNotContain("Spooler queue depth", _server.Output);
    }

    [Fact]
    public async Task NotifyUpdateStatus_reaches_the_server_with_the_agent_token()
    {
        var token = (await ManagementServerStandIn.StartAgentAsync(_server.Address, _workFolder)).Success;

        var result = await AgentSDK.LiveUpdate.NotifyUpdateStatusAsync(LiveUpdateStatusEnum.Failed, "1.3.0", "installer exited with 3");

        Assert.True(result.IsSuccess);
        // The whole printed line is compared, so it pins the field order, the Failed status sent
        // as 1, and the token.
        Assert.Equal($"POST /v1/liveupdates/notify-update-status {{\"status\":1,\"message\":\"installer exited with 3\",\"version\":\"1.3.0\",\"agentToken\":\"{token}\"}} -> 200",
            _server.WaitFor("notify-update-status"));
    }

    [Fact]
    public async Task Start_fails_on_a_refused_registration_an_invalid_scope_and_a_removed_agent()
    {
        // Each attempt uses a fresh temp folder so no settings from an earlier attempt carry over.
        // Only the given route is answered, and the start's failure is returned.
        Task<Exception> StartAnswering(string route, HttpResponseMessage answer) => ManagementServerStandIn.StartAgentAsync(_server.Address, Directory.CreateTempSubdirectory().FullName,
            options => options.SetHttpClientFactory(new AnsweringFactory(request => request.RequestUri!.AbsolutePath == route ? answer : null))).ContinueWith(start => start.Result.Failure);

        Assert.IsType<AgentAuthenticationException>(await StartAnswering("/v1/auth", AnsweringFactory.Errors(HttpStatusCode.BadRequest, "AUTH400", "organizationId is unknown")));

        // A 401 whose message names an invalid scope fails with InvalidScopeException and posts a
        // boot log to v1/BootLoggings.
        Assert.IsType<InvalidScopeException>(await StartAnswering("/v1/agentservices/settings", AnsweringFactory.Errors(HttpStatusCode.Unauthorized, "AUTH401", "Invalid Scope: agents")));
        Assert.Contains("\"message\":\"An invalid scope error happenned", _server.WaitFor("POST /v1/BootLoggings"));

        // A bare 404 on settings means the agent was removed.
        Assert.IsType<AgentRemovedException>(await StartAnswering("/v1/agentservices/settings", new HttpResponseMessage(HttpStatusCode.NotFound)));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_workFolder, true);
    }
}
