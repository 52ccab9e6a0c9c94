namespace torrelioSmart.DesignPatterns.Results;

/// <summary>
/// The outcome of an operation: either a failure or a success.
/// </summary>
public readonly struct Result<TFailure, TSuccess>
{
    /// <summary>
    /// Only the side chosen by IsFailure carries a value; the other holds its default.
    /// </summary>
    public TFailure Failure { get; }
    public TSuccess Success { get; }
    /// <summary>
    /// default(Result) has IsFailure false, so it reads as a success with a default Success.
    /// </summary>
    public bool IsFailure { get; }
    public bool IsSuccess => !IsFailure;

    private Result(TFailure failure, TSuccess success, bool isFailure)
    {
        Failure = failure;
        Success = success;
        IsFailure = isFailure;
    }

    /// <summary>
    /// These conversions let methods return either value directly. They clash if both type
    /// arguments are the same.
    /// </summary>
    public static implicit operator Result<TFailure, TSuccess>(TFailure failure) => new(failure, default!, true);

    public static implicit operator Result<TFailure, TSuccess>(TSuccess success) => new(default!, success, false);
}

/// <summary>
/// The success of an operation that returns nothing.
/// </summary>
public readonly struct Unit
{
    public static Unit Successful => default;
}

public static class Result
{
    /// <summary>
    /// Runs the action, turning an exception it throws into a failure.
    /// </summary>
    public static Result<Exception, Unit> Run(Action action)
    {
        try
        {
            action();
            return Unit.Successful;
        }
        catch (Exception exception)
        {
            // Every exception is caught, so none reaches the caller.
            return exception;
        }
    }

    /// <summary>
    /// Runs the function, turning an exception it throws into a failure.
    /// </summary>
    public static Result<Exception, T> Run<T>(Func<T> function)
    {
        try
        {
            return function();
        }
        catch (Exception exception)
        {
            return exception;
        }
    }
}
