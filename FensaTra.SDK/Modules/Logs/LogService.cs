/*
 * Owns the SDK's Serilog setup. Configure stores the size, retention and formatting limits and
 * creates a level switch, and the Start methods build loggers from that state: one with file and
 * console sinks, the other with HTTP, enrichment and console. Loggers built after a Configure call
 * share its LoggingLevelSwitch, so SetLevelTo changes their minimum level without a rebuild. Each
 * newly built logger replaces and disposes the previous one, and Suspend falls back to a
 * local-only logger at Error level.
 */
using FensaTra.SDK.Modules.Logs.Extensions;
using FensaTra.SDK.Modules.Logs.Model;
using FensaTra.SDK.Modules.Logs.Providers;
using FensaTra.SDK.Setup;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;

namespace FensaTra.SDK.Modules.Logs;

internal class LogService : Common.ISuspendable
{
    private bool _logIsEnabled;
    private long _fileSizeLimitBytes;
    private long _bufferFileSizeLimitBytes;
    private int _retainedFileCountLimit;
    private int _retainedBufferFileCountLimit;
    private int _maximumDepth;
    private int _maximumStringLength;
    /// <summary>
    /// Created in Configure; SetLevelTo and both Start methods dereference it, so Configure must
    /// run first.
    /// </summary>
    private LoggingLevelSwitch _logLevelSwitch;
    /// <summary>
    /// Starts as Unsetted, so the first SetLevelTo call with any real level updates the switch.
    /// </summary>
    private LoggingLevelEnum _logLevel = LoggingLevelEnum.Unsetted;
    private ILogger _logger;

    public long FileSizeLimitBytes => _fileSizeLimitBytes;
    public long BufferFileSizeLimitBytes => _bufferFileSizeLimitBytes;
    public int RetainedFileCountLimit => _retainedFileCountLimit;
    public int RetainedBufferFileCountLimit => _retainedBufferFileCountLimit;
    public int MaximumDepth => _maximumDepth;
    public int MaximumStringLength => _maximumStringLength;
    public bool LogIsEnabled => _logIsEnabled;
    public LoggingLevelEnum LogLevel => _logLevel;

    public void Configure(
            LoggingLevelEnum loggingLevelFile = LoggingLevelEnum.Error,
            bool logIsEnable = true,
            long fileSizeLimitBytes = 10485760, // 10MB
            long bufferFileSizeLimitBytes = 10485760, // 10MB
            int retainedFileCountLimit = 2,
            int retainedBufferFileCountLimit = 2,
            int maximumDepth = 3,
            int maximumStringLength = 12000)
    {
        _fileSizeLimitBytes = fileSizeLimitBytes;
        _bufferFileSizeLimitBytes = bufferFileSizeLimitBytes;
        _retainedFileCountLimit = retainedFileCountLimit;
        _retainedBufferFileCountLimit = retainedBufferFileCountLimit;
        _maximumDepth = maximumDepth;
        _maximumStringLength = maximumStringLength;
        // A new switch is created on every call, so loggers built earlier stay bound to the
        // previous switch.
        _logLevelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
        _logIsEnabled = logIsEnable;
        SetLevelTo(loggingLevelFile);
    }

    public LogEventLevel SetLevelTo(LoggingLevelEnum level)
    {
        // The switch is left alone when the level is unchanged, and either way the switch's
        // current minimum is returned. For example, Critical sets the switch to Fatal and returns
        // Fatal.
        if (_logLevel != level)
        {
            _logLevel = level;
            _logLevelSwitch.MinimumLevel = level.ToSerilogLogEventLevel();
        }
        return _logLevelSwitch.MinimumLevel;
    }

    public ILogger StartWithoutSinkHttp()
    {
        var workLogFolder = AgentSDK.Configuration.WorkFolder;

        var loggerConfiguration = LoggerConfigurationFactory.CreateLoggerConfiguration();

        loggerConfiguration.Enrich.With<CustomLogLevelExtension>();
        // The level switch controls this logger's minimum level. No enabled filter is added here,
        // so this logger writes regardless of _logIsEnabled.
        LoggerConfigurationFactory
            .WithSinkFile(loggerConfiguration, _fileSizeLimitBytes, _retainedFileCountLimit, workLogFolder)
            .MinimumLevel.ControlledBy(_logLevelSwitch);
        LoggerConfigurationFactory.WithSinkConsole(loggerConfiguration);

        return GetLogger(loggerConfiguration);
    }

    public ILogger StartSinkHttp(Uri logsUri,
            string agentDisplayName,
            string module,
            Guid machineId,
            string tenantName,
            string organizationId,
            Guid? moduleId)
    {
        // Uri resolution appends "v1/loggings" only when the base path ends in "/". A base path of
        // /api/ yields /api/v1/loggings, while /api yields /v1/loggings.
        var url = new Uri(logsUri, $"v1/loggings");

        var workLogFolder = AgentSDK.Configuration.WorkFolder;

        var httpClientFactory = AgentSDK.Configuration.HttpClientFactory;

        var loggerConfiguration = LoggerConfigurationFactory.CreateLoggerConfiguration();

        loggerConfiguration.Enrich.With<CustomLogLevelExtension>();
        LoggerConfigurationFactory
            .WithSinkHttp(loggerConfiguration, url, tenantName, _bufferFileSizeLimitBytes, _retainedBufferFileCountLimit, workLogFolder, httpClientFactory)
            .MinimumLevel.ControlledBy(_logLevelSwitch)
            .Filter.ByExcluding((log) => !_logIsEnabled);
        // MaximumDepth and MaximumStringLength are passed by value at build time, so later
        // SetMaximumDepth or SetMaximumStringLength calls reach only loggers built afterwards.
        LoggerConfigurationFactory.WithEnrichProperties(loggerConfiguration,
          agentDisplayName,
          module,
          machineId,
          tenantName,
          organizationId,
          MaximumDepth,
          MaximumStringLength,
          torrelio.Agents.Sdk.Common.Base.BaseToken.GetAgentToken(),
          moduleId);
        LoggerConfigurationFactory.WithSinkConsole(loggerConfiguration);

        return GetLogger(loggerConfiguration);
    }

    /// <summary>
    /// The enabled flag and the level reach running loggers immediately, while depth and string
    /// length apply only to the next StartSinkHttp.
    /// </summary>
    public void UpdateLogWithRemoteConfigs(bool logIsEnable, LoggingLevelEnum logLevel, int maximumDepth, int maxStringLength)
    {
        ChangeLog(logIsEnable);
        SetLevelTo(logLevel);
        SetMaximumDepth(maximumDepth);
        SetMaximumStringLength(maxStringLength);
    }

    /// <summary>
    /// The warning goes through the current logger first. The service then forces Error level with
    /// logging enabled and swaps in a file-and-console logger, which drops the HTTP sink.
    /// </summary>
    public void Suspend()
    {
        AgentSDK.Log.Warning("Sync Log Service was suspended. The logs is not going to sync with server, but going to save in local files with Error as minimum log level.");
        SetLevelTo(LoggingLevelEnum.Error);
        ChangeLog(true);
        var logger = StartWithoutSinkHttp();
        AgentSDK.Instance.SetLogger(logger);
    }

    private ILogger GetLogger(LoggerConfiguration configuration)
    {
        var logger = configuration.CreateLogger();

        // The previous provider is disposed before it is replaced, so any reference to it held
        // elsewhere points to a disposed logger.
        if (_logger == null)
        {
            _logger = new SerilogProvider(logger);
        }
        else
        {
            _logger.Dispose();
            _logger = new SerilogProvider(logger);
        }

        return _logger;
    }

    private void ChangeLog(bool isEnabled)
    {
        // The comparison only guards the assignment; the result is the same as setting the field
        // directly.
        if (_logIsEnabled != isEnabled)
        {
            _logIsEnabled = isEnabled;
        }
    }

    public void SetMaximumDepth(int maximumDepth)
    {
        // Zero or negative values fall back to 3, the default Configure uses. For example, 0 gives
        // 3 and 5 gives 5.
        if (maximumDepth > 0)
        {
            _maximumDepth = maximumDepth;
        }
        else
        {
            _maximumDepth = 3;
        }
    }

    public void SetMaximumStringLength(int maximumStringLength)
    {
        // Zero or negative values fall back to 12000, Configure's default.
        if (maximumStringLength > 0)
        {
            _maximumStringLength = maximumStringLength;
        }
        else
        {
            _maximumStringLength = 12000;
        }
    }

}
