/*
 * Marks misuse of the boot logger with its own InvalidOperationException subtype, so callers can
 * catch it apart from other invalid-operation errors; each constructor only passes its arguments
 * to the base class.
 */
using System;

namespace torrelio.Agents.Sdk.Modules.BootLogs.Models
{
   internal class BootLoggerInvalidOperationException : InvalidOperationException
   {
      public BootLoggerInvalidOperationException()
      {
      }

      public BootLoggerInvalidOperationException( string message ) : base( message )
      {
      }

      public BootLoggerInvalidOperationException( string message, Exception innerException ) : base( message,
         innerException )
      {
      }

      protected BootLoggerInvalidOperationException( System.Runtime.Serialization.SerializationInfo info,
         System.Runtime.Serialization.StreamingContext context ) : base( info, context )
      {
      }
   }
}
