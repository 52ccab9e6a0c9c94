/*
 * Requests the SDK remote settings with an HTTP GET through the BaseSDKApi helpers and returns the
 * outcome as an ApiResponse.
 */
using System.Net.Http;
using System.Threading.Tasks;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;

namespace FensaTra.SDK.Modules.RemoteSettings;

internal class ApiRemoteSettings : BaseSDKApi
{
  private readonly string _apiUrl = "v1/agentservices";

  public ApiRemoteSettings(SDKConfigurator configuration, IHttpClientFactory httpClientFactory) : base(configuration, httpClientFactory)
  {
  }

  public async Task<ApiResponse<SDKRemoteSettings>> GetSettings()
  {
    // The request path is _apiUrl plus "/settings", which gives v1/agentservices/settings.
    return (await GetHttp<SDKRemoteSettings>(this._apiUrl + "/settings")).ToApiResponse();
  }
}
