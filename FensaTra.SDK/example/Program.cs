// An example agent: dotnet FensaTra.SDK.Example.dll SERVER_ADDRESS [WORK_FOLDER]
// It starts against the management server, logs, sends events, notifies an update status,
// then takes the server's commands until Enter is pressed.
using System.Text.Json;
using FensaTra.SDK.Modules.Agent.Models;
using FensaTra.SDK.Modules.Event;
using FensaTra.SDK.Modules.LiveUpdate;
using FensaTra.SDK.Setup;

// Exit code 2 marks wrong usage, 1 a failed setup or start, and 0 a normal stop.
if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: FensaTra.SDK.Example SERVER_ADDRESS [WORK_FOLDER]");
    return 2;
}

// Made absolute so the work folder does not depend on the current directory; without a second
// argument it sits beside the executable.
var workFolder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "work"));
// SetRequestRetry(0) makes each API call a single attempt. The two generic listeners answer the
// commands PrintTestPage, which takes a parameter, and Ping, which takes none.
var setup = AgentSDK.Instance.Setup(options => options
    .SetServerAddress(args[0])
    .SetWorkFolder(workFolder)
    .SetAgentDisplayName("Example printer agent")
    .SetServiceName("example-agent")
    .SetModule("Printing")
    .SetAgentType("PrinterAgent")
    .SetHostType("Workstation")
    .SetVersion("1.0.0")
    .SetIdentityScopes("agents")
    .SetRequestRetry(0)
    .AddLiveUpdate(update => update
        .SaveFileAs((name, version) => Path.Combine(workFolder, "updates", $"{name}-{version}.zip"))
        .OnUpdating(filePath =>
        {
            Console.WriteLine($"Update package ready: {filePath}");
            return Task.CompletedTask;
        })
        .Build())
    .AddGenericListeners(
        new GenericListenerParams("PrintTestPage", parameter => Console.WriteLine($"PrintTestPage received: {parameter}")),
        new GenericListenerParams("Ping", () => Console.WriteLine("Ping received"))), false);
if (setup.IsFailure)
{
    Console.Error.WriteLine($"Setup failed: {setup.Failure.Message}");
    return 1;
}

// Tenant and organization are given at start, not in Setup; the success value is printed as the
// agent token.
var start = await AgentSDK.Instance.StartAsync("example-tenant", "example-organization");
if (start.IsFailure)
{
    Console.Error.WriteLine($"Start failed: {start.Failure.GetType().Name}: {start.Failure.Message}");
    return 1;
}

Console.WriteLine($"Agent token: {start.Success}");
AgentSDK.Log.Information("Example agent started in {WorkFolder}", workFolder);
AgentSDK.Log.Warning("Printer {PrinterName} is low on toner", "HP-4th-floor");
// PrinterEvent adds its printer name as raw data through FillRawData.
await AgentSDK.Event.SendAsync(new PrinterEvent("HP-4th-floor", CriticalityEnum.Warning, 1001));
await AgentSDK.Event.SendBatchAsync([new PrinterEvent("HP-4th-floor", CriticalityEnum.Information, 1002), new PrinterEvent("Kyocera-lobby", CriticalityEnum.Error, 1003)]);
// A failure here is reported but does not stop the example.
var notified = await AgentSDK.LiveUpdate.NotifyUpdateStatusAsync(LiveUpdateStatusEnum.Success, "1.0.0", "Running the installed version");
Console.WriteLine(notified.IsSuccess ? "Update status notified" : $"Update status not notified: {notified.Failure.Message}");

Console.WriteLine("Waiting for server commands, press Enter to stop");
// Blocks until Enter while the listeners take the server's commands.
Console.ReadLine();
// The log is disposed before exit, so a disposable logger can release what it holds.
AgentSDK.Log.Dispose();
return 0;

/// <summary>
/// Event stamped with the UTC time of its construction; the event code tells the printer conditions
/// apart.
/// </summary>
class PrinterEvent : EventBase
{
    private readonly string _printerName;

    public PrinterEvent(string printerName, CriticalityEnum criticality, int eventCode)
        : base(DateTimeOffset.UtcNow, criticality, eventCode)
    {
        _printerName = printerName;
    }

    /// <summary>
    /// Raw data is a JSON object such as {"PrinterName":"HP-4th-floor"}.
    /// </summary>
    public override string FillRawData() => JsonSerializer.Serialize(new { PrinterName = _printerName });
}
