/*
 * Carries the base addresses returned by the endpoints API, as one string for each service.
 */
namespace FensaTra.SDK.Modules.Endpoints
{
    public class SDKEndpointsSettings
    {
        public string SignalRApiEndpoint { get; set; }
        public string LogsApiEndPoint { get; set; }
        public string SDKApiEndPoint { get; set; }
        public string IdentityApiEndpoint { get; set; }
    }
}
