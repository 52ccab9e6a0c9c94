/*
 * Maps the SDK's logging levels to Serilog levels so they can drive a LoggingLevelSwitch. Four
 * names match directly, while Trace becomes Verbose and Critical becomes Fatal.
 */
using FensaTra.SDK.Modules.Logs.Model;
using Serilog.Events;
using System;

namespace FensaTra.SDK.Modules.Logs.Extensions;

internal static class ConvertLevelExtensions
{
    public static LogEventLevel ToSerilogLogEventLevel(this LoggingLevelEnum level)
    {
        switch (level)
        {
            case LoggingLevelEnum.Trace:
                return LogEventLevel.Verbose;
            case LoggingLevelEnum.Debug:
                return LogEventLevel.Debug;
            case LoggingLevelEnum.Information:
                return LogEventLevel.Information;
            case LoggingLevelEnum.Warning:
                return LogEventLevel.Warning;
            case LoggingLevelEnum.Error:
                return LogEventLevel.Error;
            case LoggingLevelEnum.Critical:
                return LogEventLevel.Fatal;
            // Any other value, such as Unsetted, throws NotSupportedException carrying the level's
            // name.
            default:
                throw new NotSupportedException(level.ToString());
        }
    }
}
