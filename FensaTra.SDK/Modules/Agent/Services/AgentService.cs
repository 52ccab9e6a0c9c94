/*
 * Authenticates the agent and pushes updated agent details to the server. AuthAgentAsync reads the
 * cached SDKAgentAuthSettings. It registers again through ServerApi.Auth only when the cached
 * settings are missing, incomplete, or were saved for another organization, tenant or machine id.
 * Either way, the token and module id end up on the shared SDKConfigurator. A new registration
 * also writes the settings back to the file cache, so later runs reuse them. UpdateAgentAsync
 * sends a fresh hardware and version snapshot and only logs the outcome.
 */
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Modules.Agent.Api.Options;
using FensaTra.SDK.Modules.Agent.Models;
using FensaTra.SDK.Services;
using FensaTra.SDK.Setup;
using torrelio.SharedKernel.Exceptions;
using System;
using System.Threading.Tasks;

namespace FensaTra.SDK.Modules.Agent.Services;

internal class AgentService
{
    private readonly SDKConfigurator _configurator;
    private readonly SettingsFileService _fileService;
    private readonly ServerApi _serverApi;

    public AgentService(SDKConfigurator configurator, SettingsFileService fileService, ServerApi serverApi)
    {
        _configurator = configurator;
        _fileService = fileService;
        _serverApi = serverApi;
    }

    /// <summary>
    /// A failure to read the cache, or a failed registration, returns before the configurator is
    /// touched, so it keeps any earlier token and module id.
    /// </summary>
    internal async Task<Result<Exception, Unit>> AuthAgentAsync(AgentSDKOptions options)
    {
        var result = FileCacheManager.Get<SDKAgentAuthSettings>(true);
        if (result.IsFailure)
        {
            AgentSDK.Log.Error(result.Failure, "Failed to read agent sdk settings file.");
            return result.Failure;
        }

        var settings = result.Success;
        //If there's some setting is invalid or tenant has been modified, it does the process of registering the agent
        if (IsNewAgent(result.Success, options.OrganizationId, options.TenantName, _configurator.MachineId))
        {
            // The registration path replaces the cached settings with the new ones, so the token
            // and module id below come from the server reply.
            var agentSettingsResult = await AuthAgentInternalAsync(options);
            if (agentSettingsResult.IsFailure)
                return agentSettingsResult.Failure;

            settings = agentSettingsResult.Success;
            AgentSDK.Log.Information("New agent requested auth settings successfully.");
        }
        // Both the cached path and the new-registration path reach this point. Only the
        // registration path also calls BaseToken.SetAgentToken.
        _configurator.SetAgentToken(settings.AgentToken);
        _configurator.SetModuleId(settings.ModuleId);
        return Unit.Successful;
    }

    /// <summary>
    /// The four checks are joined with ||, so the first one that is true decides the result. The
    /// null check comes first, so the method calls on a null object are never reached.
    /// </summary>
    private static bool IsNewAgent(SDKAgentAuthSettings agentAuthSettings, string organizationId, string tenantName, Guid currentMachineId)
    {
        return agentAuthSettings == null || !agentAuthSettings.AuthSettingsIsComplete() || agentAuthSettings.ClientSettingsHasChanged(organizationId, tenantName) || agentAuthSettings.MachineIdHasChanged(currentMachineId);
    }

    /// <summary>
    /// Does not throw or return a status. A server rejection shows up only as an error log entry.
    /// </summary>
    internal async Task UpdateAgentAsync(AgentSDKOptions options)
    {
        var apiResponse = await _serverApi.Agent.UpdateAgentInformations(_serverApi.Agent.BuildAgentInformations(options));

        if (!apiResponse.Success)
            AgentSDK.Log.Error("Failed to update Agent informations (hardware data, version number, IP address) {@ApiErrors}", apiResponse.Errors);
        else
            AgentSDK.Log.Debug("Agent informations updated successfully");
    }

    private async Task<Result<Exception, SDKAgentAuthSettings>> AuthAgentInternalAsync(AgentSDKOptions options)
    {
        var agentRegisterOptions = _serverApi.Auth.BuildAgentRegisterOptions(options);
        var apiResponse = await _serverApi.Auth.RegisterAgent(agentRegisterOptions);
        if (!apiResponse.Success)
        {
            AgentSDK.Log.Error("Agent authentication failed {@ApiErrors}", apiResponse.Errors);
            // The error list is serialized with JsonSerializerOptions.Web (camelCase names) into
            // the exception message. The message is returned as the Failure, not thrown.
            return new AgentAuthenticationException("Agent authentication failed: " + System.Text.Json.JsonSerializer.Serialize(apiResponse.Errors, System.Text.Json.JsonSerializerOptions.Web));
        }
        // OrganizationId, TenantName and MachineId are saved with the credentials so that
        // IsNewAgent can later tell when they change.
        var settings = new SDKAgentAuthSettings()
        {
            AgentToken = apiResponse.Data.AgentToken,
            ModuleId = apiResponse.Data.ModuleId,
            ClientId = apiResponse.Data.ClientId,
            ClientSecret = apiResponse.Data.ClientSecret,
            OrganizationId = options.OrganizationId,
            TenantName = options.TenantName,
            MachineId = _configurator.MachineId
        };

        // Stores the new settings in the file cache that AuthAgentAsync reads on its next call.
        FileCacheManager.Set(settings, true);
        torrelio.Agents.Sdk.Common.Base.BaseToken.SetAgentToken(settings.AgentToken);
        AgentSDK.Log.Debug("Agent authenticated successfully");
        return settings;
    }
}
