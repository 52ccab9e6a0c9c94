/*
 * Adapts the delegate shapes that callers may supply into the two forms GenericListener can
 * invoke. These are Function, a Func<object, object> used for messages with a parameter, and
 * Action, used for messages without one. Only the Action constructor clears HasParameter. Each
 * other constructor fills Function, often wrapping the given delegate so that it returns true. The
 * returned Result values are thrown away, and the wrappers for the no-argument delegates ignore
 * the incoming message argument.
 */
using System;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Modules.Agent.Models;

public class GenericListenerParams
{
    public string ListenerName { get; set; }
    public Func<object, object> Function { get; set; }
    public Action Action { get; set; }
    /// <summary>
    /// Set to true in the initializer and changed only by the Action constructor, which tells
    /// GenericListener which SignalR overload to register.
    /// </summary>
    public bool HasParameter { get; set; } = true;

    public GenericListenerParams(string listenerName, Action action)
    {
        ListenerName = listenerName;
        Action = action;
        HasParameter = false;
    }
    public GenericListenerParams(string listenerName, Action<object> action)
    {
        ListenerName = listenerName;
        Function = act =>
        {
            action.Invoke(act);
            return true;
        };
    }

    /// <summary>
    /// The message argument is ignored. The func runs with no input, and its result is replaced by
    /// true.
    /// </summary>
    public GenericListenerParams(string listenerName, Func<object> func)
    {
        ListenerName = listenerName;
        Function = act =>
        {
            func.Invoke();
            return true;
        };
    }
    /// <summary>
    /// The Result is discarded, so a failure inside it does not reach the listener.
    /// </summary>
    public GenericListenerParams(string listenerName, Func<Result<Exception, bool>> result)
    {
        ListenerName = listenerName;
        Function = res =>
        {
            result.Invoke();
            return true;
        };
    }

    public GenericListenerParams(string listenerName, Func<Result<Exception, object>> result)
    {
        ListenerName = listenerName;
        Function = res =>
        {
            result.Invoke();
            return true;
        };
    }

    /// <summary>
    /// The only constructor with a parameter that stores the delegate directly, without a wrapper.
    /// </summary>
    public GenericListenerParams(string listenerName, Func<object, object> func)
    {
        ListenerName = listenerName;
        Function = func;
    }

    public GenericListenerParams(string listenerName, Func<object, Result<Exception, object>> result)
    {
        ListenerName = listenerName;
        Function = res =>
        {
            result.Invoke(res);
            return true;
        };
    }
}
