/*
 * Turns a level and a message into a boot-log payload and posts it through the container's server
 * API. The payload combines identity values from the SDK configurator, the organization id from
 * the agent options and the module id from the auth settings read when the logger was enabled. It
 * also carries the local host name and the current UTC time.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using torrelio.Agents.Sdk.Modules.BootLogs.Models;
using FensaTra.SDK;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Modules.Agent;
using FensaTra.SDK.Setup;

namespace torrelio.Agents.Sdk.Modules.BootLogs.Services
{
   internal class BootLoggerService
   {
      private readonly SDKConfigurator _configurator;
      private readonly AgentSDKOptions _agentOptions;
      private readonly SDKAgentAuthSettings _authSettings;
      private readonly SDKContainer _container;

      public BootLoggerService( SDKContainer container, SDKConfigurator configurator,
         AgentSDKOptions agentOptions, SDKAgentAuthSettings authSettings )
      {
         _container = container;
         _configurator = configurator;
         _agentOptions = agentOptions;
         _authSettings = authSettings;
      }

      internal async Task SendLogAsync( BootLogLevel level, string message )
      {
         // Needs a configured container, since ServerApi is only assigned in
         // SDKContainer.Configure; the ApiResponse returned by the send is not examined here.
         var payload = BuildBootLogPayload( level, message );
         await _container.ServerApi.BootLog.SendBootLog( payload );
      }

      private BootLogPayload BuildBootLogPayload( BootLogLevel level, string message )
      {
         var properties = new BootLogPayloadProperties
         {
            AgentDisplayName = _configurator.AgentDisplayName,
            AgentToken = _configurator.AgentToken,
            CustomLogLevel = level.CustomLevel,
            MachineId = _configurator.MachineId,
            Module = _configurator.Module,
            TenantName = _configurator.TenantName,
            OrganizationId = _agentOptions.OrganizationId,
            MachineName = Dns.GetHostName(),
            ModuleId = _authSettings.ModuleId.Value
         };

         // For Critical the payload gets Level Fatal, while Properties.CustomLogLevel holds
         // Critical.
         return new BootLogPayload
         {
            Level = level.Level,
            Message = message,
            Timestamp = DateTime.UtcNow,
            Properties = properties
         };
      }
   }
}
