/*
 * Holds the settings the server sends to the agent: heartbeat and buffer-event frequencies, HTTP
 * buffer and log-file size and retention limits, log level and enablement, destructuring limits,
 * the removal flag and endpoint addresses. Each property except AgentIsRemoved and
 * EndpointSettings starts at a value from the nested DefaultValues class, so a new instance is a
 * complete default configuration apart from those two.
 */
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Modules.Endpoints;
using FensaTra.SDK.Modules.Logs.Model;

namespace FensaTra.SDK.Modules.RemoteSettings;

public class SDKRemoteSettings
{
    public int HeartBeatFrequencyInMinutes { get; set; } = DefaultValues.HeartBeatFrequencyInMinutes;
    public int BufferEventsFrequencyInMinutes { get; set; } = DefaultValues.BufferEventsFrequencyInMinutes;
    public long BufferFileSizeLimitBytes { get; set; } = DefaultValues.BufferFileSizeLimitBytes;
    public int RetainedBufferFileCountLimit { get; set; } = DefaultValues.RetainedBufferFileCountLimit;
    public long FileSizeLimitBytes { get; set; } = DefaultValues.FileSizeLimitBytes;
    public int RetainedFileCountLimit { get; set; } = DefaultValues.RetainedFileCountLimit;

    public LoggingLevelEnum Level { get; set; } = DefaultValues.Level;
    public bool IsEnabled { get; set; } = DefaultValues.IsEnabled;
    public int MaximumDepth { get; set; } = DefaultValues.MaximumDepth;
    public int MaximumStringLength { get; set; } = DefaultValues.MaximumStringLength;

    public bool AgentIsRemoved { get; set; }

    public SDKEndpointsSettings EndpointSettings { get; set; }

    /// <summary>
    /// Compares ten of the fields. MaximumDepth and MaximumStringLength are not compared, so a
    /// change to only those returns false. EndpointSettings is compared with its type's !=
    /// operator.
    /// </summary>
    public bool HasChanged(SDKRemoteSettings remoteSettings)
    {
        return HeartBeatFrequencyInMinutes != remoteSettings.HeartBeatFrequencyInMinutes ||
               BufferEventsFrequencyInMinutes != remoteSettings.BufferEventsFrequencyInMinutes ||
               IsEnabled != remoteSettings.IsEnabled ||
               Level != remoteSettings.Level ||
               AgentIsRemoved != remoteSettings.AgentIsRemoved ||
               EndpointSettings != remoteSettings.EndpointSettings ||
               BufferFileSizeLimitBytes != remoteSettings.BufferFileSizeLimitBytes ||
               RetainedBufferFileCountLimit != remoteSettings.RetainedBufferFileCountLimit ||
               FileSizeLimitBytes != remoteSettings.FileSizeLimitBytes ||
               RetainedFileCountLimit != remoteSettings.RetainedFileCountLimit;
    }

    /// <summary>
    /// True when either frequency is zero, for example in a cached copy saved without them.
    /// GetCurrentRemoteSettings then resets both frequencies.
    /// </summary>
    public bool IsMonitoringValuesEmpty()
    {
        return this.HeartBeatFrequencyInMinutes == 0 || this.BufferEventsFrequencyInMinutes == 0;
    }

    /// <summary>
    /// Resets only the two frequencies and leaves every log, size and endpoint value as it was.
    /// </summary>
    public void SetMonitoringDefaultValues()
    {
        this.HeartBeatFrequencyInMinutes = DefaultValues.HeartBeatFrequencyInMinutes;
        this.BufferEventsFrequencyInMinutes = DefaultValues.BufferEventsFrequencyInMinutes;
    }

    /// <summary>
    /// 10485760 bytes is 10 × 1024 × 1024, ten mebibytes, for both buffer and log files. 240
    /// minutes is four hours.
    /// </summary>
    private static class DefaultValues
    {
        internal const int HeartBeatFrequencyInMinutes = 30;
        internal const int BufferEventsFrequencyInMinutes = 240;

        internal const long BufferFileSizeLimitBytes = 10485760L;
        internal const int RetainedBufferFileCountLimit = 2;

        internal const long FileSizeLimitBytes = 10485760L;
        internal const int RetainedFileCountLimit = 2;

        internal const LoggingLevelEnum Level = LoggingLevelEnum.Error;
        internal const bool IsEnabled = true;
        internal const int MaximumDepth = 3; //Representing the maximum level of the log object tree : Exception->InnerException->InnerException
        internal const int MaximumStringLength = 12000;
    }
}
