/*
 * Reads the logging configuration from the agent services endpoint through the base class's HTTP
 * helper.
 */
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Modules.Logs.Model;
using System.Net.Http;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.Logs.Api;

internal class ApiLog : BaseSDKApi
{
    private string _apiUrl = "v1/agentservices";

    public ApiLog(SDKConfigurator configuration, IHttpClientFactory httpClientFactory) : base(configuration, httpClientFactory)
    {
    }

    public async Task<ApiResponse<LoggingConfigModel>> GetLogConfig()
    {
        // Appending "/logs" to _apiUrl gives the request path v1/agentservices/logs.
        var resp = await GetHttp<LoggingConfigModel>(_apiUrl + "/logs");
        return resp.ToApiResponse();
    }
}
