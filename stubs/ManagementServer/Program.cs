// Stand-in for the agent management server (a server that commands other machines), not a rebuild of it:
// it serves the routes and the hub that FensaTra.SDK calls, on the address given with --urls, and prints
// each request it takes with its body. Failures answer a non-2xx status with {"errors":[ApiError...]}.
//   dotnet ManagementServer.dll --urls http://127.0.0.1:5080 [--packages FOLDER]
// FOLDER holds the live update packages as NAME-VERSION.zip. For the operator:
//   POST operator/send                    {"method":"AgentRestart","arguments":["printer-agent"]} to the connected agents
//   POST operator/agents/{token}/settings {"removed":true,"level":"Debug"} changes an agent's settings
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

// Registered agents live only in the in-memory dictionary keyed by the token that v1/auth returns,
// so after a restart every earlier token gets AGENT404 on the agent routes. The operator settings
// route changes the same Agent objects that the settings and logs routes read. An agent's level is
// sent as an index into levels, starting at 2, which is "Information".
var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.AddSignalR();
var app = builder.Build();
var packages = app.Configuration["packages"] ?? Path.Combine(AppContext.BaseDirectory, "packages");
var agents = new ConcurrentDictionary<string, Agent>();
string[] levels = ["Trace", "Debug", "Information", "Warning", "Error", "Critical"];

IResult Errors(int status, string code, string message) =>
    Results.Json(new { errors = new[] { new { errorCode = code, errorMessage = message } } }, statusCode: status);

Agent? Caller(HttpRequest request) => agents.GetValueOrDefault(request.Headers["agent-token"].ToString());

IResult ForCaller(HttpRequest request, Func<Agent, IResult> answer) =>
    Caller(request) is { } agent ? answer(agent) : Errors(404, "AGENT404", "Agent not found");

app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    context.Request.Body.Position = 0;
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} {body} -> {context.Response.StatusCode}");
});

app.MapPost("v1/auth", (JsonObject registration) =>
{
    foreach (var required in new[] { "agentDisplayName", "serviceName", "tenantName", "organizationId", "machineId" })
    {
        if (string.IsNullOrEmpty(registration[required]?.ToString()))
            return Errors(400, "AUTH400", $"{required} is required");
    }

    var agent = new Agent(Guid.NewGuid().ToString("N"), Guid.NewGuid(), registration);
    agents[agent.Token] = agent;
    return Results.Json(new { agentToken = agent.Token, moduleId = agent.ModuleId, clientId = $"client-{agent.Token[..8]}", clientSecret = Guid.NewGuid().ToString("N") });
});

app.MapGet("v1/endpoints", (HttpRequest request) =>
{
    var self = $"{request.Scheme}://{request.Host}/";
    return Results.Json(new { signalRApiEndpoint = self, logsApiEndPoint = self, sdkApiEndPoint = self, identityApiEndpoint = self });
});

app.MapGet("v1/agentservices/settings", (HttpRequest request) => ForCaller(request, agent => Results.Json(new
{
    heartBeatFrequencyInMinutes = 30,
    bufferEventsFrequencyInMinutes = 240,
    level = agent.Level,
    isEnabled = true,
    maximumDepth = 3,
    maximumStringLength = 12000,
    agentIsRemoved = agent.Removed,
})));

app.MapGet("v1/agentservices/logs", (HttpRequest request) => ForCaller(request, agent =>
    Results.Json(new { id = 1, level = agent.Level, isEnabled = true, maximumDepth = 3, maximumStringLength = 12000 })));

foreach (var route in new[] { "v1/agentservices", "v1/agentservices/heartbeat", "v1/agentservices/notify-to-start" })
    app.MapPut(route, (HttpRequest request) => ForCaller(request, _ => Results.Ok()));

foreach (var route in new[] { "v1/events", "v1/events/batch", "v1/loggings", "v1/liveupdates/notify-update-status" })
    app.MapPost(route, (HttpRequest request) => ForCaller(request, _ => Results.Ok()));

app.MapPost("v1/BootLoggings", () => Results.Ok());

app.MapGet("v1/liveupdates/packages/{name}/{version}", (HttpRequest request, string name, string version) => ForCaller(request, _ =>
{
    var file = Path.Combine(packages, $"{Path.GetFileName(name)}-{Path.GetFileName(version)}.zip");
    return File.Exists(file) ? Results.File(file, "application/zip") : Errors(404, "PACKAGE404", $"There is no package {name} {version}");
}));

app.MapHub<AgentsHub>("hub/agents");

app.MapPost("operator/send", async (IHubContext<AgentsHub> hub, JsonObject message) =>
{
    var arguments = message["arguments"]?.AsArray().Select(argument => (object?)argument?.Deserialize<JsonElement>()).ToArray() ?? [];
    await hub.Clients.All.SendCoreAsync(message["method"]!.ToString(), arguments);
    return Results.Ok();
});

app.MapPost("operator/agents/{token}/settings", (string token, JsonObject settings) =>
{
    if (!agents.TryGetValue(token, out var agent))
        return Errors(404, "AGENT404", "Agent not found");
    if (settings["removed"] is { } removed)
        agent.Removed = removed.GetValue<bool>();
    if (settings["level"] is { } level)
        agent.Level = Array.IndexOf(levels, level.ToString()) is var index and >= 0 ? index : throw new BadHttpRequestException($"Unknown level {level}");
    return Results.Ok();
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Management server stand-in listening on {string.Join(", ", app.Urls)}"));
app.Run();

class Agent(string token, Guid moduleId, JsonObject registration)
{
    public string Token { get; } = token;
    public Guid ModuleId { get; } = moduleId;
    public JsonObject Registration { get; } = registration;
    public bool Removed { get; set; }
    public int Level { get; set; } = 2;
}

class AgentsHub : Hub
{
    public override Task OnConnectedAsync()
    {
        Console.WriteLine($"hub: agent connected {Context.GetHttpContext()?.Request.Query["agentToken"]}");
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        Console.WriteLine($"hub: agent disconnected {Context.GetHttpContext()?.Request.Query["agentToken"]}");
        return base.OnDisconnectedAsync(exception);
    }
}
