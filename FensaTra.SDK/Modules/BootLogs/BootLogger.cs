/*
 * Sends log messages to the server before the regular SDK startup has finished. EnableBootLogger
 * builds a BootLoggerService from the cached agent auth settings and marks the logger Ready. The
 * Critical, Error and Warning methods then send through that service synchronously.
 * DisableBootLogger drops the service, so later calls are stopped by the usage-status guard. Both
 * pieces of state are static, so every caller in the process shares one logger.
 */
using System;
using torrelio.Agents.Sdk.Modules.BootLogs.Models;
using torrelio.Agents.Sdk.Modules.BootLogs.Services;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Modules.Agent;
using FensaTra.SDK.Setup;

namespace torrelio.Agents.Sdk.Modules.BootLogs
{
   /// <summary>
   ///   The boot-time logger allows the SDK to send logs to Smart even before the regular initialization/boot process has finally completed.
   /// </summary>
   internal static class BootLogger
   {
      private static BootLoggerService _bootLoggerServiceInstance;
      /// <summary>
      /// Until EnableBootLogger runs, this holds the enum's default value.
      /// </summary>
      private static BootLoggerUsageStatus _usageStatus;

      internal static void Critical( string message ) =>
         SendLog( BootLogLevel.Critical, message );

      internal static void Error( string message ) =>
         SendLog( BootLogLevel.Error, message );

      internal static void Warning( string message ) =>
         SendLog( BootLogLevel.Warning, message );

      private static void SendLog( BootLogLevel level, string message )
      {
         BootLoggerUsageStatusGuard.ThrowIfNotReady( _usageStatus );

         // Wait blocks the calling thread until the HTTP send completes, and a fault inside the
         // task reaches the caller wrapped in an AggregateException.
         _bootLoggerServiceInstance
            .SendLogAsync( level, message )
            .Wait();
      }

      internal static Result<Exception, Unit> EnableBootLogger( SDKContainer container, SDKConfigurator configurator,
         AgentSDKOptions agentOptions )
      {
         Result<Exception, SDKAgentAuthSettings> agentAuthConfiguration = FileCacheManager.Get<SDKAgentAuthSettings>( true );

         // On a read failure the exception is returned and both static fields keep their previous
         // values.
         if ( agentAuthConfiguration.IsFailure )
            return agentAuthConfiguration.Failure;

         // The service is assigned before the status becomes Ready, so a caller that passes the
         // guard finds it set.
         _bootLoggerServiceInstance = new BootLoggerService( container, configurator, agentOptions, agentAuthConfiguration.Success );
         _usageStatus = BootLoggerUsageStatus.Ready;

         return Unit.Successful;
      }

      internal static void DisableBootLogger()
      {
         _bootLoggerServiceInstance = null;
         _usageStatus = BootLoggerUsageStatus.Disabled;
      }
   }
}
