/*
 * Public wrapper over the internal LiveUpdateService. Host code receives it as ILiveUpdate and
 * reports an update's status, version and optional message, which the service forwards to the
 * server.
 */
using FensaTra.SDK.Modules.LiveUpdate.Models;
using FensaTra.SDK.Modules.LiveUpdate.Services;
using torrelioSmart.DesignPatterns.Results;
using System;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.LiveUpdate;

public class LiveUpdateProvider : ILiveUpdate
{
    readonly LiveUpdateService _liveUpdateService;

    internal LiveUpdateProvider(LiveUpdateService liveUpdateService)
    {
        _liveUpdateService = liveUpdateService;
    }

    public async Task<Result<Exception, Unit>> NotifyUpdateStatusAsync(LiveUpdateStatusEnum status, string version, string message = null)
    {
        // ConfigureAwait(false) avoids resuming on the caller's synchronization context, and the
        // service's result, success or exception, is returned unchanged.
        return await _liveUpdateService.NotifyUpdateStatusAsync(status, version, message).ConfigureAwait(false);
    }
}
