/*
 * Wraps the remote settings download in a BaseTask: the base class receives the period, and this
 * override supplies the work by passing each callback to
 * RemoteSettingsService.DownloadRemoteSettingsAsync.
 */
using System.Threading.Tasks;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Modules.RemoteSettings;
using System;
using System.Timers;

namespace FensaTra.SDK.Modules.RemoteSettings;

internal class GetRemoteSettingsTask : BaseTask
{
  private readonly RemoteSettingsService _remoteSettingsService;
  public GetRemoteSettingsTask(RemoteSettingsService remoteSettingsService, TimeSpan timerPeriod) : base(timerPeriod)
  {
    _remoteSettingsService = remoteSettingsService;
  }

  protected override async Task CallbackActionAsync()
     => await _remoteSettingsService.DownloadRemoteSettingsAsync();

}
