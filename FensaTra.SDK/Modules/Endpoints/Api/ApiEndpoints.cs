/*
 * Fetches the server endpoint addresses from v1/endpoints through the base class's anonymous GET
 * helper and wraps the result as an ApiResponse of SDKEndpointsSettings.
 */
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using System.Net.Http;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.Endpoints.Api
{
    internal class ApiEndpoints : BaseSDKApi
    {
        private readonly string _apiUrl = $"v1/endpoints";

        public ApiEndpoints(SDKConfigurator configuration, IHttpClientFactory httpClientFactory) : base(configuration, httpClientFactory) { }

        public async Task<ApiResponse<SDKEndpointsSettings>> GetEndpointsServerAddress()
        {
            return (await GetAnonymousHttp<SDKEndpointsSettings>(_apiUrl)).ToApiResponse();
        }
    }
}
