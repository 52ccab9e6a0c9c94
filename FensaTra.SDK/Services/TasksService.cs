/*
 * Creates the SDK's periodic tasks and disposes them on suspend. The heartbeat and event-buffer
 * tasks take their periods in minutes from the cached SDKRemoteSettings, while the remote settings
 * task uses a fixed six-hour period. Each task is built at most once, because later calls keep any
 * instance already stored in its field.
 */
using System.Collections.Generic;
using System.Timers;
using FensaTra.SDK.Common;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Modules.Agent.Api.Options;
using FensaTra.SDK.Modules.Event.Buffer;
using FensaTra.SDK.Modules.LiveUpdate;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Modules.Agent.Tasks;
using FensaTra.SDK.Setup;
using System;

namespace FensaTra.SDK.Services;

internal class TasksService : ISuspendable
{
  private SendHeartbeatTask _sendHeartbeatTask;
  private SendEventBufferTask _sendBufferEventsTask;
  private GetRemoteSettingsTask _getRemoteSettingsTask;

  private readonly SettingsFileService _fileService;
  private readonly RemoteSettingsService _remoteSettingsService;
  private readonly ServerApi _serverApi;
  private readonly EventBufferService _eventBuffer;

  public TasksService(SettingsFileService fileService, ServerApi serverApi, RemoteSettingsService remoteSettingsService, 
                      EventBufferService eventBuffer)
  {
    this._fileService = fileService;
    this._serverApi = serverApi;
    _remoteSettingsService = remoteSettingsService;
    _eventBuffer = eventBuffer;
  }

  public void UseTasks(List<DynamicData> dynamicDataList)
  {
    var sdkSettings = FileCacheManager.Get<SDKRemoteSettings>(true);

    // If the cached settings cannot be read, no task is created and an error is logged.
    if (sdkSettings.IsSuccess)
    {
      // Example: a HeartBeatFrequencyInMinutes of 5 gives a five-minute period. Changing the value
      // later has no effect once the task exists.
      _sendHeartbeatTask = _sendHeartbeatTask ?? new SendHeartbeatTask(_serverApi, _fileService, TimeSpan.FromMinutes(sdkSettings.Success.HeartBeatFrequencyInMinutes));
      _sendBufferEventsTask = _sendBufferEventsTask ?? new SendEventBufferTask(_eventBuffer, _fileService, _serverApi, TimeSpan.FromMinutes(sdkSettings.Success.BufferEventsFrequencyInMinutes));
    }
    else 
    {
      AgentSDK.Log.Error("An error occurred while trying to use the tasks: {@ErrorMessage}", sdkSettings.Failure.Message);
    }
  }

  public void UseRemoteSettingsTask()
  {
    int timeIntervalDefaultSdkHours = 6;
    this._getRemoteSettingsTask = this._getRemoteSettingsTask ?? new GetRemoteSettingsTask(_remoteSettingsService, TimeSpan.FromHours(timeIntervalDefaultSdkHours));
  }

  public void Suspend()
  {
    // The remote settings task is not disposed here, and the fields stay set, so a later UseTasks
    // call reuses these instances instead of building new ones.
    _sendHeartbeatTask?.Dispose();
    _sendBufferEventsTask?.Dispose();
    AgentSDK.Log.Warning("All services have been suspended!");
  }
}
