/*
 * Binds a GenericListenerParams entry to a SignalR hub message of the same name. When HasParameter
 * is true, the handler receives one object argument and passes it to Function; otherwise it
 * listens with no arguments and calls Action. In both cases any return value is discarded. The
 * subscription is stored in _onSubscription, and the configurator is returned so that calls can be
 * chained.
 */
using Microsoft.AspNetCore.SignalR.Client;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Agent.Models;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Modules.Agent.Listeners;

internal class GenericListener : BaseListener
{
    private readonly GenericListenerParams _listenerParams;

    internal GenericListener(WebSocketConfigurator webSocketConfigurator, GenericListenerParams listenerParams) : base(webSocketConfigurator)
    {
        _listenerParams = listenerParams;
    }
    public override WebSocketConfigurator StartListening()
    {
        // HasParameter is true by default and only the Action constructor sets it to false, so
        // most parameter sets use this branch.
        if (_listenerParams.HasParameter)
        {
            _onSubscription = _webSocketConfigurator.SignalRConnection.On<object>(_listenerParams.ListenerName, parameter =>
            {
                _listenerParams.Function(parameter);
            });

        }
        else
        {
            _onSubscription = _webSocketConfigurator.SignalRConnection.On(_listenerParams.ListenerName, () =>
            {
                _listenerParams.Action();
            });

        }


        return _webSocketConfigurator;
    }
}
