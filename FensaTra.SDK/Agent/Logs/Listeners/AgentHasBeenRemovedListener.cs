/*
 * Reacts to the server's "AgentHasBeenRemoved" SignalR message by downloading the remote settings
 * again and logging whether those settings mark the agent as removed. The handler takes no
 * arguments, and it does not change the agent's state itself.
 */
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Agent.Logs.Listeners
{
    internal class AgentHasBeenRemovedListener : BaseListener
    {
        private readonly RemoteSettingsService _remoteSettingsService;

        internal AgentHasBeenRemovedListener(WebSocketConfigurator webSocketConfigurator, SDKContainer container) : base(webSocketConfigurator)
        {
            _remoteSettingsService = container.RemoteSettingsService;
        }

        public override WebSocketConfigurator StartListening()
        {
            // The subscription returned by On is kept in _onSubscription. SignalRConnection must
            // already be built before this runs, and UseSignalR builds it before it invokes the
            // listener registration action.
            _onSubscription = _webSocketConfigurator.SignalRConnection.On("AgentHasBeenRemoved", async () =>
            {
                AgentSDK.Log.Information("{ListenerName} has been called", _listenerName);

                var result = await _remoteSettingsService.DownloadRemoteSettingsAsync();
                if (result.IsSuccess)
                {
                    // A successful download whose settings do not have AgentIsRemoved set logs
                    // nothing.
                    if (result.Success.AgentIsRemoved)
                    {
                        AgentSDK.Log.Information("Agent state has been changed to removed successfully by the {ListenerName}!", _listenerName);
                    }
                }
                else
                {
                    // Only a failed download reaches this branch, so this message means the
                    // settings could not be fetched.
                    AgentSDK.Log.Error("Failed to change agent state to removed by the {ListenerName}", _listenerName);
                }
            });


            return _webSocketConfigurator;
        }
    }
}
