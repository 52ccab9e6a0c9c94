/*
 * Lets boot-log calls proceed only in the Ready state and turns every other state into a
 * BootLoggerInvalidOperationException whose message says why.
 */
using torrelio.Agents.Sdk.Modules.BootLogs.Models;

namespace torrelio.Agents.Sdk.Modules.BootLogs.Services
{
   internal static class BootLoggerUsageStatusGuard
   {
      internal static void ThrowIfNotReady( BootLoggerUsageStatus status )
      {
         if ( status == BootLoggerUsageStatus.Ready )
            return;

         if ( status == BootLoggerUsageStatus.NotInitialized )
            throw new BootLoggerInvalidOperationException( "The BootLogger was still not initialized and cannot be used at moment." );

         if ( status == BootLoggerUsageStatus.Disabled )
            throw new BootLoggerInvalidOperationException( "The BootLogger was disabled for use, it can only be used at the SDK booting. The standard AgentSDK.Log class should be used now." );

         // Reached by any status value other than the three checked above, such as a later-added
         // enum member or an integer cast to the enum.
         throw new BootLoggerInvalidOperationException( "BootLogger status was not checked, this is a bug." );
      }
   }
}
