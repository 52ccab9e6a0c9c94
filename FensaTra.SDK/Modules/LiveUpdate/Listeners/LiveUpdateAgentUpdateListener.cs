/*
 * Subscribes to the "AgentUpdate" hub message on the shared SignalR connection and turns each
 * message into a package download followed by the update callback. The received package info goes
 * to LiveUpdateService, which either runs the host's download callback or downloads and saves the
 * file itself. The saved file path is handed to the update callback only when that result is a
 * success.
 */
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Setup;
using FensaTra.SDK.Modules.LiveUpdate.Models;

namespace FensaTra.SDK.Modules.LiveUpdate.Listeners;

internal class LiveUpdateAgentUpdateListener : BaseListener
{
    private readonly LiveUpdate.Services.LiveUpdateService _liveUpdateService;

    internal LiveUpdateAgentUpdateListener(
        WebSocketConfigurator webSocketConfigurator,
        SDKContainer container) : base(webSocketConfigurator)
    {
        _liveUpdateService = container.LiveUpdateService;
    }

    public override WebSocketConfigurator StartListening()
    {
        // The subscription handle is stored in the base listener's _onSubscription, and the same
        // configurator is returned so registrations can be chained.
        _onSubscription = _webSocketConfigurator.SignalRConnection
            .On<string, LiveUpdatePackageInfo>("AgentUpdate",
                async (serviceName, packageInfo) =>
                {
                    AgentSDK.Log.Information("{ListenerName} has been called", _listenerName);

                    AgentSDK.Log.Information("Trying to download package for update");
                    var packageResult = await _liveUpdateService.DownloadPackageAndSaveFileAsync(packageInfo);

                    // A failed download ends the handler here, so the update callback is never
                    // invoked without a file path.
                    if (packageResult.IsFailure)
                    {
                        AgentSDK.Log.Error(packageResult.Failure, "An Error happen while trying to download the package for update, cancelling the update");
                        return;
                    }

                    AgentSDK.Log.Information("Successfully downloaded the package for update, calling the update method");

                    var filePath = packageResult.Success;
                    // Exceptions thrown by the update callback are not caught inside this handler.
                    await _liveUpdateService.TriggerUpdateCallback(filePath);
                });

        return _webSocketConfigurator;
    }
}
