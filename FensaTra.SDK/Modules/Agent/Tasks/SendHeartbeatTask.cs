/*
 * Periodic task that sends a heartbeat to the server, following the same steps as the buffer task.
 * It reads the cached remote settings and raises the heartbeat frequency to a 10-minute floor,
 * saving the new value back. It retimes itself and skips the tick when the period changed, skips
 * when the last call was recent, and then sends. A failed settings read ends the tick silently,
 * and a failed heartbeat is only logged, with no retry before the next tick.
 */
using System;
using System.Threading.Tasks;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Services;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Modules.Agent.Tasks
{
    internal class SendHeartbeatTask : BaseTask
    {
        private ServerApi _serverApi;
        private readonly SettingsFileService _fileService;

        /// <summary>
        /// Lower bound in minutes for the heartbeat period; smaller cached values are replaced by
        /// it.
        /// </summary>
        private int _minHeartbeatFrequencyInMinutes = 10;

        public SendHeartbeatTask(ServerApi serverApi, SettingsFileService fileService, TimeSpan heartBeatFrequencyInMinutes)
            : base(heartBeatFrequencyInMinutes)
        {
            _serverApi = serverApi;
            _fileService = fileService;
        }

        protected async override Task CallbackActionAsync()
        {
            var resultRemoteSettings = FileCacheManager.Get<SDKRemoteSettings>(true);
            if (resultRemoteSettings.IsFailure)
            {
                return;
            }

            var remoteSettings = resultRemoteSettings.Success;

            // Example: a cached value of 2 is raised to 10 and written to the cache; values of 10
            // or more pass unchanged.
            if (remoteSettings.HeartBeatFrequencyInMinutes < _minHeartbeatFrequencyInMinutes)
            {
                AgentSDK.Log.Information("The heart beat frequency was updated because the the value in the file is less than allowed ({0} minutes). The new value is {1} minutes.", remoteSettings.HeartBeatFrequencyInMinutes, _minHeartbeatFrequencyInMinutes);
                remoteSettings.HeartBeatFrequencyInMinutes = _minHeartbeatFrequencyInMinutes;

                FileCacheManager.Set<SDKRemoteSettings>(remoteSettings, true);
            }

            var newTimeSpanPeriod = TimeSpan.FromMinutes(remoteSettings.HeartBeatFrequencyInMinutes);

            // A changed period only retimes the task; no heartbeat is sent on this tick.
            if (_timerPeriod != newTimeSpanPeriod)
            {
                UpdateTimer(newTimeSpanPeriod);
                AgentSDK.Log.Debug("The heart beat frequency was updated on server. New values is {0} minutes.", newTimeSpanPeriod);
                return;
            }

            if (IsLastTaskCallRecent())
            {
                var lastTaskCallTimeSpan = DateTime.UtcNow - _lastTaskCall;
                var secondsSinceLastTimeSpan = (int)Math.Abs(lastTaskCallTimeSpan.TotalSeconds);
                AgentSDK.Log.Error($"The heart beat frequency already has been called {secondsSinceLastTimeSpan} seconds ago. This behavior is not valid because it was called very recently so the task will be ignored.");
                return;
            }

            var response = await _serverApi.Agent.SendHeartbeat();

            if (response.Success)
            {
                AgentSDK.Log.Debug("Heartbeat sent successfully");
            }
            else
            {
                AgentSDK.Log.Error("Failed to send Heartbeat {@ApiErrors}", response.Errors);
            }
        }
    }
}
