/*
 * Reacts to the payload-free "LogConfigUpdated" hub message. The handler fetches the current log
 * configuration from the server and passes its enabled flag, level, maximum depth and maximum
 * string length to RemoteSettingsService. Every outcome, whether a failed fetch, a failed update
 * or success, is only logged.
 */
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Setup;
using FensaTra.SDK.Modules.Logs.Model;
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Modules.Logs;
using FensaTra.SDK.Modules.RemoteSettings;

namespace FensaTra.SDK.Modules.Logs.Listeners;

internal class LogConfigUpdatedListener : BaseListener
{
    private readonly ServerApi _serverApi;
    private readonly RemoteSettingsService _remoteSettingsService;

    internal LogConfigUpdatedListener(
        WebSocketConfigurator webSocketConfigurator,
        SDKContainer container) : base(webSocketConfigurator)
    {
        _serverApi = container.ServerApi;
        _remoteSettingsService = container.RemoteSettingsService;
    }

    public override WebSocketConfigurator StartListening()
    {
        _onSubscription = _webSocketConfigurator.SignalRConnection.On("LogConfigUpdated",
            async () =>
            {
                AgentSDK.Log.Information("{ListenerName} has been called", _listenerName);
                var logConfigResult = await _serverApi.Log.GetLogConfig();

                // Success is the API response flag, and Data is read only in this branch.
                if (logConfigResult.Success)
                {
                    var updateLogResult = _remoteSettingsService.UpdateLogRemoteSettings(logConfigResult.Data.IsEnabled, logConfigResult.Data.Level, logConfigResult.Data.MaximumDepth, logConfigResult.Data.MaximumStringLength);

                    if (updateLogResult.IsFailure)
                        AgentSDK.Log.Error("Failed to update log config by the {ListenerName} {@ResultErrorMessage}", _listenerName, updateLogResult.Failure.Message);
                    else
                        AgentSDK.Log.Information("Log config has been updated successfully by the {ListenerName}!", _listenerName);
                }
                else
                {
                    AgentSDK.Log.Error("Failed to retrieve log config by the {ListenerName} {@ApiErrors}", _listenerName, logConfigResult.Errors);
                }
            });

        return _webSocketConfigurator;
    }
}
