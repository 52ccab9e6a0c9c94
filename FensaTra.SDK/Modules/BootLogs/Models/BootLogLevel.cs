/*
 * Pairs each boot-log level with two names. Level goes into the payload's Level field and
 * CustomLevel goes into Properties.CustomLogLevel. Critical maps to Fatal and Critical, while
 * Error and Warning use the same word for both.
 */
namespace torrelio.Agents.Sdk.Modules.BootLogs.Models
{
   internal class BootLogLevel
   {
      internal string Level { get; }
      internal string CustomLevel { get; }

      private static readonly string CRITICAL_LEVEL = "Fatal";
      private static readonly string ERROR_LEVEL = "Error";
      private static readonly string WARNING_LEVEL = "Warning";

      private static readonly string CRITICAL_CUSTOM_LEVEL = "Critical";
      private static readonly string ERROR_CUSTOM_LEVEL = "Error";
      private static readonly string WARNING_CUSTOM_LEVEL = "Warning";

      private BootLogLevel( string level, string customLevel )
      {
         Level = level;
         CustomLevel = customLevel;
      }

      /// <summary>
      /// Each getter builds a new instance, so two reads of Critical are different objects and
      /// cannot be compared by reference.
      /// </summary>
      public static BootLogLevel Critical => new BootLogLevel( BootLogLevel.CRITICAL_LEVEL, BootLogLevel.CRITICAL_CUSTOM_LEVEL );

      public static BootLogLevel Error => new BootLogLevel( BootLogLevel.ERROR_LEVEL, BootLogLevel.ERROR_CUSTOM_LEVEL );

      public static BootLogLevel Warning => new BootLogLevel( BootLogLevel.WARNING_LEVEL, BootLogLevel.WARNING_CUSTOM_LEVEL );
   }
}
