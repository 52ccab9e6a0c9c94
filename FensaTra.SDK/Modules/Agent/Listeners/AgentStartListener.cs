/*
 * Registers a SignalR handler for the "AgentStart" hub message, which carries a service name. The
 * handler asks the EnvironmentSettings singleton to start that service. A failed start is logged
 * with its exception and the handler stops there; a successful one is logged as information.
 * StartListening stores the subscription in the base class's _onSubscription and returns the
 * configurator so that calls can be chained.
 */
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Agent.Api;
using FensaTra.SDK.Setup;
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Modules.Agent.Listeners;

internal class AgentStartListener : BaseListener
{
    private readonly ApiAgent _apiAgent;
    internal AgentStartListener(WebSocketConfigurator webSocketConfigurator, ApiAgent apiAgent) : base(webSocketConfigurator)
    {
        _apiAgent = apiAgent;
    }

    public override WebSocketConfigurator StartListening()
    {
        _onSubscription = _webSocketConfigurator.SignalRConnection.On<string>("AgentStart", serviceName =>
        {
            AgentSDK.Log.Information("{ListenerName} has been called", _listenerName);
            Result<BusinessException, Unit> initializeResult = EnvironmentSettings.Instance.StartService(serviceName);

            if (initializeResult.IsFailure)
            {
                AgentSDK.Log.Error(initializeResult.Failure, "Unable to start service {serviceName}: {ExceptionMessage}", serviceName, initializeResult.Failure.Message);
                return;
            }
            AgentSDK.Log.Information("{serviceName} was started successfully", serviceName);
        });

        return _webSocketConfigurator;
    }
}
