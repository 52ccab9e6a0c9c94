/*
 * Declares the SDK's exception types as thin subclasses that pass a message to their base. Two of
 * them build their own text. Grouping by base lets callers catch by category (invalid operation,
 * authentication, communication, argument or IO) instead of type by type.
 */
using torrelio.SharedKernel.Exceptions;

namespace FensaTra.SDK.Common.Exceptions;

// The SDK's business exceptions: each takes the torrelio.SharedKernel category that fits, so its ErrorCode follows its rules.

public class SetupNotCalledException : torrelio.SharedKernel.Exceptions.InvalidOperationException
{
    /// <summary>
    /// The text is fixed: the constructor takes no message.
    /// </summary>
    public SetupNotCalledException() : base("Setup must be called before starting the SDK.") { }
}

public class AuthPropertiesNotSetupException : torrelio.SharedKernel.Exceptions.InvalidOperationException
{
    public AuthPropertiesNotSetupException() : base("The authentication properties (tenant name and organization id) were not set up.") { }
}

/// <summary>
/// From here on each type takes its message from the caller.
/// </summary>
public class LoopWarningException : torrelio.SharedKernel.Exceptions.InvalidOperationException
{
    public LoopWarningException(string message) : base(message) { }
}

public class RestartUnhandledException : torrelio.SharedKernel.Exceptions.InvalidOperationException
{
    public RestartUnhandledException(string message) : base(message) { }
}

public class StartUnhandledException : torrelio.SharedKernel.Exceptions.InvalidOperationException
{
    public StartUnhandledException(string message) : base(message) { }
}

public class StopUnhandledException : torrelio.SharedKernel.Exceptions.InvalidOperationException
{
    public StopUnhandledException(string message) : base(message) { }
}

/// <summary>
/// The authentication group is split by cause, so a caller can tell the kinds of agent sign-in
/// failure apart.
/// </summary>
public class UnauthenticatedAgentException : AuthenticationException
{
    public UnauthenticatedAgentException(string message) : base(message) { }
}

public class AgentAuthenticationException : AuthenticationException
{
    public AgentAuthenticationException(string message) : base(message) { }
}

public class AgentRemovedException : AuthenticationException
{
    public AgentRemovedException(string message) : base(message) { }
}

public class InvalidClientException : AuthenticationException
{
    public InvalidClientException(string message) : base(message) { }
}

public class InvalidScopeException : AuthenticationException
{
    public InvalidScopeException(string message) : base(message) { }
}

public class ServiceUnavailableException : CommunicationException
{
    public ServiceUnavailableException(string message) : base(message) { }
}

/// <summary>
/// Fits Throw.IfNullOrEmpty, which creates its failure through a constructor taking one message
/// string.
/// </summary>
public class NullOrEmptyException : torrelio.SharedKernel.Exceptions.ArgumentException
{
    public NullOrEmptyException(string message) : base(message) { }
}

/// <summary>
/// Used with Throw.IfOutOfRange or IfLessThan, which pass the built text, e.g. "Port must be
/// between 1 and 65535, but it is 0."
/// </summary>
public class OutOfRangeException : torrelio.SharedKernel.Exceptions.ArgumentException
{
    public OutOfRangeException(string message) : base(message) { }
}

/// <summary>
/// Shares the IO category with the StringExtensions checks on folders, so callers can catch both
/// together.
/// </summary>
public class WorkFolderUnhandledException : torrelio.SharedKernel.Exceptions.IOException
{
    public WorkFolderUnhandledException(string message) : base(message) { }
}

public class FileNotFoundException<T> : torrelio.SharedKernel.Exceptions.IOException
{
    /// <summary>
    /// The message uses typeof(T).Name, the type's short name without its namespace.
    /// </summary>
    public FileNotFoundException() : base($"There is no settings file for {typeof(T).Name}.") { }
}
