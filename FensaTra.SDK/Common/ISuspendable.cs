namespace FensaTra.SDK.Common;

/// <summary>
/// A service that stops its activity once the agent has been removed.
/// </summary>
internal interface ISuspendable
{
    /// <summary>
    /// Implementations stop their own ongoing activity here.
    /// </summary>
    void Suspend();
}
