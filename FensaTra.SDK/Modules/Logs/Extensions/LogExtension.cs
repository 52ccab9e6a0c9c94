/*
 * Sets up SDK logging in two phases. UseLogs reads the cached remote settings, configures
 * LogService with either those settings or the defaults, and installs a file-and-console logger.
 * StartSinkLogs then builds a logger that also sends to the HTTP log endpoint, taking the module
 * id from the cached agent auth settings. Both replace the AgentSDK logger, and StartSinkLogs
 * relies on LogService having been configured first because it reuses the level switch and limits
 * stored there.
 */
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Modules.Agent;
using FensaTra.SDK.Setup;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Modules.RemoteSettings;
using FensaTra.SDK.Agent;
using System;

namespace FensaTra.SDK.Modules.Logs.Extensions;

internal static class LogExtension
{

    /// <summary>
    /// The defaults, 10485760 bytes (10 MiB) per file and two retained files, match
    /// LogService.Configure's own defaults.
    /// </summary>
    internal static Result<Exception, Unit> UseLogs(this SDKContainer container,
        long defaultFileSizeLimitBytes = 10485760,
        int defaultRetainedFileCountLimit = 2,
        long defaultBufferFileSizeLimitBytes = 10485760,
        int defaultRetainedBufferFileCountLimit = 2,
        int defaultMaximumDepth = 3,
        int defaultMaximumStringLength = 12000)
    {
        var remoteConfigResult = FileCacheManager.Get<SDKRemoteSettings>();
        if (remoteConfigResult.IsFailure)
            return remoteConfigResult.Failure;
        var config = remoteConfigResult.Success;
        // When no settings are cached, or the agent is marked as removed, logging falls back to
        // Error level with logging enabled and the default limits.
        if (config == null || config.AgentIsRemoved)
        {
            container.LogService.Configure(
                Model.LoggingLevelEnum.Error,
                true,
                defaultFileSizeLimitBytes,
                defaultBufferFileSizeLimitBytes,
                defaultRetainedFileCountLimit,
                defaultRetainedBufferFileCountLimit,
                defaultMaximumDepth,
                defaultMaximumStringLength);
        }
        else
        {
            container.LogService.Configure(
                config.Level,
                config.IsEnabled,
                config.FileSizeLimitBytes,
                config.BufferFileSizeLimitBytes,
                config.RetainedFileCountLimit,
                config.RetainedBufferFileCountLimit,
                config.MaximumDepth,
                config.MaximumStringLength);
        }
        // At this stage only the file and console sinks are attached; the HTTP sink is added later
        // by StartSinkLogs.
        var logger = container.LogService.StartWithoutSinkHttp();

        AgentSDK.Instance.SetLogger(logger);

        return Unit.Successful;
    }

    internal static Result<Exception, Unit> StartSinkLogs(this SDKContainer container,
        SDKConfigurator options,
        AgentSDKOptions agentOptions)
    {
        // A failed cache read is returned before any logger is built, so the current logger stays
        // in place.
        var agentSettingsResult = FileCacheManager.Get<SDKAgentAuthSettings>();
        if (agentSettingsResult.IsFailure)
            return agentSettingsResult.Failure;
        var settings = agentSettingsResult.Success;
        var logger = container.LogService.StartSinkHttp(options.LogsUri,
            options.AgentDisplayName,
            options.Module,
            options.MachineId,
            options.TenantName,
            agentOptions.OrganizationId,
            settings.ModuleId);
        AgentSDK.Instance.SetLogger(logger);

        return Unit.Successful;
    }

}
