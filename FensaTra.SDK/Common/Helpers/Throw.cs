/*
 * Validation helpers that return the failure type T chosen by the caller. The messages are built
 * here and the exception is created by reflection.
 */
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Common.Helpers;

/// <summary>
/// Checks a value, answering a failure of the exception type asked for when it does not hold.
/// </summary>
internal static class Throw
{
    public static Result<T, Unit> IfNullOrEmpty<T>(string? value, string name) where T : BusinessException
        => string.IsNullOrEmpty(value) ? Create<T>($"{name} must not be null or empty.") : Unit.Successful;

    /// <summary>
    /// Bounds are inclusive: with 1 and 10, both 1 and 10 pass and 11 fails.
    /// </summary>
    public static Result<T, Unit> IfOutOfRange<T>(int value, int minimum, int maximum, string name) where T : BusinessException
        => value < minimum || value > maximum ? Create<T>($"{name} must be between {minimum} and {maximum}, but it is {value}.") : Unit.Successful;

    public static Result<T, Unit> IfLessThan<T>(int value, int minimum, string name) where T : BusinessException
        => value < minimum ? Create<T>($"{name} must be at least {minimum}, but it is {value}.") : Unit.Successful;

    /// <summary>
    /// T needs a public constructor taking one string, or CreateInstance throws instead of
    /// returning a failure.
    /// </summary>
    private static T Create<T>(string message) => (T)Activator.CreateInstance(typeof(T), message)!;
}
