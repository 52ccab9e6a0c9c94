using System.Reflection;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.WebSocket;

namespace FensaTra.SDK.Common.Helpers;

/// <summary>
/// Registers the listeners of the hub connection.
/// </summary>
internal class ListenerHelper
{
    private readonly WebSocketConfigurator _webSocketConfigurator;

    public ListenerHelper(WebSocketConfigurator webSocketConfigurator)
    {
        _webSocketConfigurator = webSocketConfigurator;
    }

    /// <summary>
    /// Creates the listener with the configurator and the argument it takes, and starts it listening.
    /// </summary>
    public WebSocketConfigurator RegisterListener<T>(object argument) where T : BaseListener
    {
        // The non-public flag lets T keep an internal constructor. T must have one that takes the
        // configurator and then the argument, or this throws MissingMethodException.
        var listener = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
            null, [_webSocketConfigurator, argument], null)!;
        return listener.StartListening();
    }
}
