using System;

namespace torrelio.Agents.Sdk.Modules.BootLogs.Models
{
   /// <summary>
   ///   Important, these properties name are important to be keep as is, since it is mapped as properties on Smart Eclide, which requires
   ///   a proper parameter name.
   /// </summary>
   internal class BootLogPayloadProperties
   {
      /// <summary>
      /// Receives BootLogLevel.CustomLevel, which for Critical differs from the payload Level.
      /// </summary>
      public string CustomLogLevel { get; set; }
      public string AgentToken { get; set; }
      public string AgentDisplayName { get; set; }
      /// <summary>
      /// Copied from the agent auth settings read from the file cache at enable time.
      /// </summary>
      public Guid ModuleId { get; set; }
      public string Module { get; set; }
      public string MachineName { get; set; }
      public string OrganizationId { get; set; }
      public Guid MachineId { get; set; }
      public string TenantName { get; set; }
   }
}
