namespace FensaTra.SDK
{
   /// <summary>
   ///   Represents a bundle of services that must be delivered along with the SDK and that can be individually enabled by SDK users.
   /// </summary>
   public class SDKModule
   {
   }
}
