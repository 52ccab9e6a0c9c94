/*
 * Registers an async SignalR handler for the "AgentStop" hub message, which carries a service
 * name, and asks EnvironmentSettings to stop that service. A failed stop is logged, but the
 * handler does not return. Whether or not the stop succeeded, it then awaits
 * ApiAgent.NotifyToStart and discards the ApiResponse. The subscription is kept in
 * _onSubscription, and the configurator is returned so that calls can be chained.
 */
using System;
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Agent.Api;
using FensaTra.SDK.Setup;
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Modules.Agent.Listeners;

internal class AgentStopListener : BaseListener
{
    private readonly ApiAgent _apiAgent;

    internal AgentStopListener(WebSocketConfigurator webSocketConfigurator, ApiAgent apiAgent) : base(webSocketConfigurator)
    {
        _apiAgent = apiAgent;
    }

    public override WebSocketConfigurator StartListening()
    {
        _onSubscription = _webSocketConfigurator.SignalRConnection.On<string>("AgentStop", async serviceName =>
        {
            AgentSDK.Log.Information("{ListenerName} has been called", _listenerName);
            Result<BusinessException, Unit> initializeResult = EnvironmentSettings.Instance.StopService(serviceName);

            if (initializeResult.IsFailure)
                AgentSDK.Log.Error("Failed to stop service {ServiceName}: {ErrorMessage}", serviceName, initializeResult.Failure.Message);

            await _apiAgent.NotifyToStart();
        });

        return _webSocketConfigurator;
    }
}
