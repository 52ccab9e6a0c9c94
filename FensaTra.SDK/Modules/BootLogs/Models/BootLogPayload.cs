/*
 * Carries one boot-log entry sent to the server: timestamp, message, server-facing level name and
 * identity properties.
 */
using System;

namespace torrelio.Agents.Sdk.Modules.BootLogs.Models
{
   internal class BootLogPayload
   {
      public DateTime Timestamp { get; set; }
      public string Message { get; set; }
      public string Level { get; set; }
      public BootLogPayloadProperties Properties { get; set; }
   }
}
