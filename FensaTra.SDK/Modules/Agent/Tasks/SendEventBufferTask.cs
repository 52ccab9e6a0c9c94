/*
 * Periodic task that resends buffered events in one batch. Each tick reads the cached remote
 * settings and raises the buffer frequency to a 30-minute floor, saving the new value back. If the
 * period changed, it retimes itself and skips the tick; it also skips when the last call was
 * recent. Otherwise it reads the buffer files from EventBufferService as a key-to-event map and
 * posts all events. Only after the server accepts the batch are the files for those keys removed,
 * so a failed send leaves them for a later tick.
 */
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Modules.Event.Api.Options;
using FensaTra.SDK.Modules.Event.Buffer;
using FensaTra.SDK.Modules.Event.Models;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Services;
using FensaTra.SDK.Setup;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.Agent.Tasks
{
    internal class SendEventBufferTask : BaseTask
    {
        private readonly EventBufferService _eventBuffer;
        private readonly ServerApi _serverApi;
        private readonly SettingsFileService _fileService;
        /// <summary>
        /// Lower bound in minutes: a cached value below it is replaced by it and written back to
        /// the file cache.
        /// </summary>
        private readonly int _minEventBufferFrequencyInMinutes = 30;

        public SendEventBufferTask(EventBufferService eventBuffer, SettingsFileService fileService, ServerApi serverApi, TimeSpan checkBufferFrequencyInMinutes)
            : base(checkBufferFrequencyInMinutes)
        {
            _eventBuffer = eventBuffer;
            _fileService = fileService;
            _serverApi = serverApi;
        }

        protected async override Task CallbackActionAsync()
        {
            var resultRemoteSettings = FileCacheManager.Get<SDKRemoteSettings>(true);
            if (resultRemoteSettings.IsFailure)
            {
                // A failed settings read ends the tick with no log and no send.
                return;
            }

            var remoteSettings = resultRemoteSettings.Success;

            // Example: a cached value of 5 is logged, set to 30 and persisted, so the period
            // computed below is 30 minutes.
            if (remoteSettings.BufferEventsFrequencyInMinutes < _minEventBufferFrequencyInMinutes)
            {
                AgentSDK.Log.Information("The buffer events frequency was updated because the the value in the file is less than allowed ({0} minutes). The new value is {1} minutes.", remoteSettings.BufferEventsFrequencyInMinutes, _minEventBufferFrequencyInMinutes);

                remoteSettings.BufferEventsFrequencyInMinutes = _minEventBufferFrequencyInMinutes;

                FileCacheManager.Set<SDKRemoteSettings>(remoteSettings, true);
            }

            var newTimeSpanPeriod = TimeSpan.FromMinutes(remoteSettings.BufferEventsFrequencyInMinutes);

            // When the period from settings differs from the current timer period, the timer is
            // reset and this tick sends nothing; sending happens on a later tick whose period
            // matches.
            if (_timerPeriod != newTimeSpanPeriod)
            {
                UpdateTimer(newTimeSpanPeriod);
                AgentSDK.Log.Debug("The buffer events frequency was updated on server. New values is {0} minutes.", newTimeSpanPeriod);
                return;
            }

            if (IsLastTaskCallRecent())
            {
                var lastTaskCallTimeSpan = DateTime.UtcNow - _lastTaskCall;
                // Math.Abs keeps the logged age positive even if the clock moved backwards since
                // the last call.
                var secondsSinceLastTimeSpan = (int)Math.Abs(lastTaskCallTimeSpan.TotalSeconds);
                AgentSDK.Log.Error($"The buffer events frequency already has been called {secondsSinceLastTimeSpan} seconds ago. This behavior is not valid because it was called very recently so the task will be ignored.");
                return;
            }

            var eventsSave = _eventBuffer.ReadBufferFiles();
            // A failed read and a null map are both treated as nothing to send.
            if (eventsSave.IsFailure || eventsSave.Success == null)
            {
                AgentSDK.Log.Debug("There are no events to send");
                return;
            }

            var events = eventsSave.Success;
            var response = await _serverApi.Event.SendBatchEvents(new AgentSendEventsModel(events.Values.ToList()));
            if (response.Success)
            {
                AgentSDK.Log.Debug("Buffered events successfully sent");
                // Removes only the files whose keys were in this batch, so files written after the
                // read stay for the next run.
                _eventBuffer.RemoveBufferFiles(events.Keys.ToList());
            }
            else
            {
                AgentSDK.Log.Error("Failed to send buffered events {@ApiErrors}", response.Errors);
            }
        }
    }
}
