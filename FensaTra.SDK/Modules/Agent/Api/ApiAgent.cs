/*
 * Wraps the agent-services endpoints of the server API, under the fixed base path
 * "v1/agentservices". The heartbeat, start notice and information update are sent as PUT requests
 * through the base class, and each result is turned into an ApiResponse. BuildAgentInformations
 * creates the body for the update call from the caller's options, the EnvironmentSettings
 * singleton and the DNS host name.
 */
using System.Net;
using System.Threading.Tasks;
using FensaTra.SDK.Agent;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Modules.Agent.Api.Options;
using FensaTra.SDK.Modules.Agent.Services;
using FensaTra.SDK.Setup;
using ResultApi = torrelioSmart.DesignPatterns.Results.Result<FensaTra.SDK.Common.Helpers.ApiError, System.Net.Http.HttpResponseMessage>;
using System.Net.Http;
using Microsoft.Extensions.Configuration;

namespace FensaTra.SDK.Modules.Agent.Api;

internal class ApiAgent : BaseSDKApi
{
    /// <summary>
    /// Relative base path. The heartbeat and start notice add a path segment to it, and the
    /// information update sends its body to the base path itself.
    /// </summary>
    private readonly string _apiUrl = "v1/agentservices";

    internal ApiAgent(SDKConfigurator configuration, IHttpClientFactory httpClientFactory) : base(configuration, httpClientFactory)
    {
       
    }

    /// <summary>
    /// Sends a PUT request with no body to the heartbeat path. Failures are not thrown; they come
    /// back inside the ApiResponse.
    /// </summary>
    public async Task<ApiResponse> SendHeartbeat()
    {
        ResultApi result = await PutHttp($"{_apiUrl}/heartbeat");

        return result.ToApiResponse();
    }

    /// <summary>
    /// Sends a PUT request with no body. AgentStopListener calls this after it has tried to stop a
    /// service.
    /// </summary>
    public async Task<ApiResponse> NotifyToStart()
    {
        ResultApi result = await PutHttp($"{_apiUrl}/notify-to-start");

        return result.ToApiResponse();
    }

    /// <summary>
    /// The options object becomes the PUT body. It is normally built by BuildAgentInformations.
    /// </summary>
    public async Task<ApiResponse> UpdateAgentInformations(AgentUpdateInformationsOptions options)
    {
        ResultApi result = await PutHttp(_apiUrl, options);

        return result.ToApiResponse();
    }


    /// <summary>
    /// Options supply the parent token, agent version, installation id and both dynamic-data lists.
    /// The hardware, IP, machine id and serial number are read from EnvironmentSettings each time
    /// this runs, so every call takes a fresh snapshot.
    /// </summary>
    public AgentUpdateInformationsOptions BuildAgentInformations(AgentSDKOptions agentOptions)
    {
        return new AgentUpdateInformationsOptions()
            .SetParentToken(agentOptions.ParentToken)
            .SetAgentVersion(agentOptions.Version)
            .SetSDKVersion(SDKService.GetVersion())
            .SetRamMemory(EnvironmentSettings.Instance.GetRamMemory())
            .SetProcessor(EnvironmentSettings.Instance.GetProcessor())
            .SetDisk(EnvironmentSettings.Instance.GetDisk())
            .SetIpAddress(EnvironmentSettings.Instance.GetIpAddress())
            .SetHostName(Dns.GetHostName())
            .SetMachineId(EnvironmentSettings.Instance.GetMachineId())
            .SetSerialNumber(EnvironmentSettings.Instance.GetSerialNumber())
            .SetHostDynamicData(agentOptions.HostDynamicData)
            .SetHardwareDynamicData(agentOptions.HardwareDynamicData)
            .SetInstallationId(agentOptions.InstallationId);
    }
}
