/*
 * Logging contract over message templates and their property values. Warning and Error also have
 * overloads that take an exception, and disposal is part of the contract.
 */
namespace FensaTra.SDK.Modules.Logs;

/// <summary>
/// The agent's log (AgentSDK.Log).
/// </summary>
public interface ILogger : IDisposable
{
    void Debug(string messageTemplate, params object?[] propertyValues);

    void Information(string messageTemplate, params object?[] propertyValues);

    void Warning(string messageTemplate, params object?[] propertyValues);

    void Warning(Exception exception, string messageTemplate, params object?[] propertyValues);

    void Error(string messageTemplate, params object?[] propertyValues);

    void Error(Exception exception, string messageTemplate, params object?[] propertyValues);
}
