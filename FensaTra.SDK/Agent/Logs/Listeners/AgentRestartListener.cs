/*
 * Reacts to the server's "AgentRestart" SignalR message, which carries a service name, by
 * restarting that service on the local machine and then sending a heartbeat.
 */
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Agent.Api;
using FensaTra.SDK.Setup;
using System;

namespace FensaTra.SDK.Agent.Logs.Listeners
{
    internal class AgentRestartListener : BaseListener
    {
        private readonly ApiAgent _apiAgent;

        internal AgentRestartListener(WebSocketConfigurator webSocketConfigurator, ApiAgent apiAgent) : base(webSocketConfigurator)
        {
            _apiAgent = apiAgent;
        }

        public override WebSocketConfigurator StartListening()
        {
            _onSubscription = _webSocketConfigurator.SignalRConnection.On<string>("AgentRestart", async (string serviceName) =>
            {
                AgentSDK.Log.Information("{ListenerName} has been called", _listenerName);

                // The restart reports failure through a result value rather than an exception, so
                // the handler keeps going after a failed restart.
                var result = EnvironmentSettings.Instance.RestartService(serviceName);
                if (result.IsFailure)
                    AgentSDK.Log.Error("Failed to restart service {ServiceName}: {ErrorMessage}", serviceName, result.Failure.Message);

                // The heartbeat is sent whether or not the restart succeeded.
                await _apiAgent.SendHeartbeat();
            });


            return _webSocketConfigurator;
        }
    }
}
