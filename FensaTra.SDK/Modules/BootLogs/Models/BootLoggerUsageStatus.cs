/*
 * Three usage states of the boot logger: NotInitialized, Ready, Disabled.
 */
namespace torrelio.Agents.Sdk.Modules.BootLogs.Models
{
   internal enum BootLoggerUsageStatus
   {
      NotInitialized,
      Ready,
      Disabled
   }
}
