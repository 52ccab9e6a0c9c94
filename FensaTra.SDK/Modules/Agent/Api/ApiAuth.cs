/*
 * Registers the agent with the server and builds the registration request. RegisterAgent posts to
 * "v1/auth" through the base class's anonymous POST helper, whereas ApiAgent's calls use PutHttp.
 * A successful reply is read as an AuthAgentModel. BuildAgentRegisterOptions combines the caller's
 * AgentSDKOptions, the SDK assembly version and machine facts from EnvironmentSettings into one
 * AgentRegisterOptions object. AgentService first calls the builder and then passes its result to
 * RegisterAgent.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using FensaTra.SDK.Agent;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Common.Base;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Modules.Agent.Api.Options;
using FensaTra.SDK.Modules.Agent.Models;
using FensaTra.SDK.Modules.Agent.Services;
using FensaTra.SDK.Setup;
using Microsoft.Extensions.Configuration;

namespace FensaTra.SDK.Modules.Agent.Api;

internal class ApiAuth : BaseSDKApi
{
    public ApiAuth(SDKConfigurator configuration, IHttpClientFactory httpClientFactory) : base(configuration, httpClientFactory) { }

    /// <summary>
    /// The reply is deserialized as AuthAgentModel, which carries the agent token, module id and
    /// client credentials. AgentService saves these into the settings file cache.
    /// </summary>
    public async Task<ApiResponse<AuthAgentModel>> RegisterAgent(AgentRegisterOptions agentRegisterOptions)
    {
        var result = await this.PostAnonymousHttp<AuthAgentModel>("v1/auth", agentRegisterOptions);
        return result.ToApiResponse();
    }

    public AgentRegisterOptions BuildAgentRegisterOptions(AgentSDKOptions agentOptions)
    {
        // Every field is set in one chain. The .NET version is always sent as NetStandard20 and
        // never detected at runtime. IP and MAC lists are reduced to comma-separated strings by
        // the setters.
        return new AgentRegisterOptions()
            .SetDisplayName(agentOptions.AgentDisplayName)
            .SetServiceName(agentOptions.ServiceName)
            .SetAgentType(agentOptions.AgentType)
            .SetVersion(agentOptions.Version)
            .SetParentToken(agentOptions.ParentToken)
            .SetSDKVersion(SDKService.GetVersion())
            .SetModule(agentOptions.Module)
            .SetOrganizationId(agentOptions.OrganizationId)
            .SetTenantName(agentOptions.TenantName)
            .SetHostType(agentOptions.HostType)
            .SetMachineId(EnvironmentSettings.Instance.GetMachineId())
            .SetSerialNumber(EnvironmentSettings.Instance.GetSerialNumber())
            .SetHostName(System.Net.Dns.GetHostName())
            .SetIpAddress(EnvironmentSettings.Instance.GetIpAddress())
            .SetMacAddress(EnvironmentSettings.Instance.GetMacAddress())
            .SetOS(EnvironmentSettings.Instance.GetOSName())
            .SetDotNetVersion(AgentDotNetVersionEnum.NetStandard20)
            .SetHostDynamicData(agentOptions.HostDynamicData)
            .SetDisk(EnvironmentSettings.Instance.GetDisk())
            .SetProcessor(EnvironmentSettings.Instance.GetProcessor())
            .SetRamMemory(EnvironmentSettings.Instance.GetRamMemory())
            .SetHardwareDynamicData(agentOptions.HardwareDynamicData)
            .SetInstallationId(agentOptions.InstallationId);
    }
}
