using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Common.Base;

/// <summary>
/// A background task: a timer calls CallbackActionAsync every period.
/// </summary>
internal abstract class BaseTask : IDisposable
{
    protected TimeSpan _timerPeriod;
    protected DateTime _lastTaskCall;
    private readonly Timer _timer;

    protected BaseTask(TimeSpan timerPeriod)
    {
        _timerPeriod = timerPeriod;
        // The first call comes one period after construction, not at once. Calls are not awaited,
        // so a call that lasts longer than the period overlaps the next one.
        _timer = new Timer(_ => _ = CallAsync(), null, timerPeriod, timerPeriod);
    }

    protected abstract Task CallbackActionAsync();

    private async Task CallAsync()
    {
        try
        {
            await CallbackActionAsync();
        }
        catch (Exception exception)
        {
            AgentSDK.Log.Error(exception, "The task {TaskName} failed", GetType().Name);
        }
        finally
        {
            // Set when a call ends, failed ones included.
            _lastTaskCall = DateTime.UtcNow;
        }
    }

    protected void UpdateTimer(TimeSpan timerPeriod)
    {
        _timerPeriod = timerPeriod;
        // The next call comes one full new period from now.
        _timer.Change(timerPeriod, timerPeriod);
    }

    // a call within half a period of the last one came too soon
    protected bool IsLastTaskCallRecent() => DateTime.UtcNow - _lastTaskCall < _timerPeriod / 2;

    public void Dispose() => _timer.Dispose();
}
