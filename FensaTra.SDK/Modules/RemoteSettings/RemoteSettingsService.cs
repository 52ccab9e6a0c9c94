/*
 * Refreshes the agent's remote settings. It loads the cached copy from FileCacheManager and
 * fetches the server addresses for the SDK, logs and SignalR APIs, applying any change to the
 * shared SDKConfigurator. It then fetches the settings themselves with up to five tries. The
 * fetched settings receive the endpoint addresses, are written back to the cache and pushed into
 * LogService, and a set removal flag raises AgentWasRemoved. Failures travel as Result values
 * rather than thrown exceptions, and each step returns early on its first failure, so later steps
 * are skipped.
 */
using System.Net;
using torrelio.SharedKernel.Exceptions;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Endpoints;
using FensaTra.SDK.Modules.Logs;
using FensaTra.SDK.Modules.Logs.Model;
using FensaTra.SDK.Services;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Modules.RemoteSettings;

/// <summary>
/// Represents a service that handles remote settings.
/// </summary>
internal class RemoteSettingsService
{
    /// <summary>
    /// Supplies the GetSettings and GetEndpointsServerAddress calls used below.
    /// </summary>
    private readonly ServerApi _serverApi;
    private readonly SettingsFileService _settingsFileService;
    /// <summary>
    /// Receives log enablement, level and destructuring limits, and builds the replacement
    /// HTTP-sink logger when the logs address changes.
    /// </summary>
    private readonly LogService _logService;
    /// <summary>
    /// Shared configuration whose base, logs and SignalR addresses are updated in place when the
    /// server reports new ones.
    /// </summary>
    private readonly FensaTra.SDK.Agent.SDKConfigurator _configurator;
    /// <summary>
    /// Raised with the settings object as sender and null event args, only after those settings are
    /// cached and applied to logging.
    /// </summary>
    public event EventHandler AgentWasRemoved;

    /// <summary>
    /// Represents a service that handles remote settings.
    /// </summary>
    public RemoteSettingsService(ServerApi serverApi, SettingsFileService settingsFileService,
        LogService logService, FensaTra.SDK.Agent.SDKConfigurator configurator,
        WebSocketConfigurator webSocketConfigurator, SettingsFileService fileService)
    {
        _serverApi = serverApi;
        _settingsFileService = settingsFileService;
        _logService = logService;
        _configurator = configurator;
        _webSocketConfigurator = webSocketConfigurator;
    }
    
    /// <summary>
    /// Restarts the SignalR connection when its address changes while the SDK is running.
    /// </summary>
    private readonly WebSocketConfigurator _webSocketConfigurator;
        

    /// <summary>
    /// Order matters here. Endpoints are downloaded first and cached onto the old settings, so a
    /// later failure of the settings fetch still leaves the new addresses cached. The fetched
    /// settings then replace the cached object entirely, which is why EndpointSettings is copied
    /// onto them before the second cache write; without that copy the cache would hold settings
    /// lacking addresses.
    /// </summary>
    public async Task<Result<Exception, SDKRemoteSettings>> DownloadRemoteSettingsAsync()
    {
        var fileCacheCallback = GetCurrentRemoteSettings();
        if (fileCacheCallback.IsFailure)
            return fileCacheCallback.Failure;

        var remoteSettings = fileCacheCallback.Success;

        var remoteSettingsEndpointsCallback = await DownloadEndpointsAsync(remoteSettings);
        if (remoteSettingsEndpointsCallback.IsFailure)
            return remoteSettingsEndpointsCallback.Failure;


        var callback = await GetRemoteSettingsAsync();
        if (callback.IsFailure)
            return callback.Failure;
        
        remoteSettings = callback.Success;

        remoteSettings.EndpointSettings = remoteSettingsEndpointsCallback.Success;

        FileCacheManager.Set(remoteSettings);

        _logService.UpdateLogWithRemoteConfigs(remoteSettings.IsEnabled,
                                               remoteSettings.Level,
                                               remoteSettings.MaximumDepth,
                                               remoteSettings.MaximumStringLength);
        
        // The removal check runs after the cache write and the log update, so the removed flag is
        // persisted before the event fires. An AgentRemovedException is returned in place of the
        // settings.
        if (remoteSettings.AgentIsRemoved)
        {
            AgentSDK.Log.Information("Agent is removed!");
            AgentWasRemoved?.Invoke(remoteSettings, null);
            return new AgentRemovedException("This agent is marked as removed");
        }
        
        return remoteSettings;
    }

    /// <summary>
    /// Applies log settings on top of the cached settings, or on fresh defaults when the cache
    /// holds nothing. Only the returned object and LogService get the new values; this method makes
    /// no FileCacheManager.Set call.
    /// </summary>
    public Result<Exception, SDKRemoteSettings> UpdateLogRemoteSettings(bool logIsEnable,
                                                                        LoggingLevelEnum logLevel,
                                                                        int maximumDepth,
                                                                        int maximumStringLength)
    {
        var fileCacheCallback = FileCacheManager.Get<SDKRemoteSettings>();
        if (fileCacheCallback.IsFailure)
            return fileCacheCallback.Failure;
        
        var remoteSettings = fileCacheCallback.Success ?? new SDKRemoteSettings();
        remoteSettings.Level = logLevel;
        remoteSettings.IsEnabled = logIsEnable;
        remoteSettings.MaximumDepth = maximumDepth;
        remoteSettings.MaximumStringLength = maximumStringLength;
        
        _logService.UpdateLogWithRemoteConfigs(logIsEnable, logLevel, maximumDepth, maximumStringLength);
        
        return remoteSettings;
    }

    /// <summary>
    /// A null cache entry yields a new object with every default. A cached entry whose heartbeat or
    /// buffer-events frequency is zero gets both frequencies reset to their defaults, with its
    /// other fields kept.
    /// </summary>
    private Result<Exception, SDKRemoteSettings> GetCurrentRemoteSettings()
    {
        var fileCacheCallback = FileCacheManager.Get<SDKRemoteSettings>();
        if (fileCacheCallback.IsFailure)
            return fileCacheCallback.Failure;

        SDKRemoteSettings currentRemoteSettings;
        if (fileCacheCallback.Success is null)
            currentRemoteSettings = new SDKRemoteSettings();
        else
        {
            currentRemoteSettings = fileCacheCallback.Success;
            
            if (currentRemoteSettings.IsMonitoringValuesEmpty())
                currentRemoteSettings.SetMonitoringDefaultValues();
        }

        return currentRemoteSettings;
    }
    
    /// <summary>
    /// Tries up to MAX_TRIES times with no delay between tries, and only a failed response without
    /// one of the fatal errors below uses up a try. A success returns at once; five plain failures
    /// end in ServiceUnavailableException.
    /// </summary>
    private async Task<Result<BusinessException, SDKRemoteSettings>> GetRemoteSettingsAsync()
    {
        int tries = 0;
        const int MAX_TRIES = 5;
        while (tries < MAX_TRIES)
        {
            AgentSDK.Log.Information("Attempting to retrieve Remote Settings...");

            var response = await _serverApi.RemoteSettings.GetSettings();

            if (!response.Success)
            {
                AgentSDK.Log.Error("Error trying to retrieve remote settings on Agent API.");
                foreach (var error in response.Errors)
                {
                    // The client and scope checks run before the error is logged, so those two
                    // failures are returned without the per-error log line. The first matching
                    // error in the list ends the whole loop.
                    if (error.ErrorMessage == "Invalid Client, this client may have been removed")
                        return new InvalidClientException("Invalid Client, this client may have been removed");
                    if (error.ErrorMessage.StartsWith("Invalid Scope"))
                    {
                        torrelio.Agents.Sdk.Modules.BootLogs.BootLogger.Error("An invalid scope error happenned while trying to obtain the authentication token.");
                        return new InvalidScopeException("Invalid Scope, check if all scope are valid for the Client");
                    }
                    AgentSDK.Log.Error("Error code: {errorCode}. Error message: {errorMessage}. Property name: {propertyName}.",
                        error.ErrorCode,
                        error.ErrorMessage,
                        error.PropertyName);

                    // Matches any error code ending in the digits 404, such as a code of exactly
                    // 404 or one with a prefix before those digits. A null code compares false and
                    // the loop moves on to the next error.
                    if (error.ErrorCode?.EndsWith(((int)HttpStatusCode.NotFound).ToString()) == true)
                    {
                        return new AgentRemovedException("AgentService not found. It was probably removed.");
                    }
                }

                tries++;
            }
            else
            {
                AgentSDK.Log.Debug("Remote settings updated successfully");

                return response.Data;
            }
        }

        AgentSDK.Log.Error("It was not possible to retrieve remote settings after 5 attempts.");

        return new ServiceUnavailableException(
            "Failed to retrieve Remote settings (send heartbeat frequency, send monitoring data frequency and log settings): The API Agents was unavailable. Please, try again later.");
    }
    
    /// <summary>
    /// Applies the three addresses in a fixed order: SDK API, logs API, then SignalR. A failure
    /// stops the chain, but addresses applied before it stay set on the configurator.
    /// </summary>
    private async Task<Result<BusinessException, SDKEndpointsSettings>> RetrieveEndpointServerAddressAsync()
    {
        var callback = await _serverApi.Endpoints.GetEndpointsServerAddress();
        if (callback.Success == false)
        {
            AgentSDK.Log.Error("Failed to retrieve endpoints server addresses. Please, try again later.");
            return new ServiceUnavailableException(
                "Failed to retrieve endpoints server addresses. Please, try again later.");
        }

        var resultSdkApiCallBack = HandleSDKApiEndpoint(callback.Data.SDKApiEndPoint);
        if (resultSdkApiCallBack.IsFailure)
        {
            AgentSDK.Log.Error(resultSdkApiCallBack.Failure, "Failed to retrieve endpoint server addresses for SDK api.");
            return resultSdkApiCallBack.Failure;
        }

        var resultLogsApiCallBack = HandleLogsApiEndpoint(callback.Data.LogsApiEndPoint);
        if (resultLogsApiCallBack.IsFailure)
        {
            AgentSDK.Log.Error(resultLogsApiCallBack.Failure, "Failed to retrieve endpoint server addresses for Logs api.");
            return resultLogsApiCallBack.Failure;
        }
            
        var resultHubCallBack = await HandleHubApiEndPoint(callback.Data.SignalRApiEndpoint);
        if (resultHubCallBack.IsFailure)
        {
            AgentSDK.Log.Error(resultHubCallBack.Failure, "Failed to retrieve endpoint server addresses for SignalR api.");
            return resultHubCallBack.Failure;
        }

        return callback.Data;
    }

    /// <summary>
    /// The logs address counts as changed only when the parsed Uri differs from the configurator's
    /// current one per IsEqual. Before the SDK has started, only the configurator is updated. Once
    /// it has started, a new HTTP-sink logger is built from the configurator values, with
    /// string.Empty in the sixth argument, and installed on AgentSDK.Instance.
    /// </summary>
    private Result<BusinessException, Unit> HandleLogsApiEndpoint(string logsApiEndPoint)
    {
        var oldlogsApiEndPoint = _configurator.LogsUri;
        
        var logsUriCallback = logsApiEndPoint.TryToUri();
        if (logsUriCallback.IsFailure)
            return logsUriCallback.Failure;
        
        if (!logsUriCallback.Success.IsEqual(oldlogsApiEndPoint))
        {
            _configurator.SetLogsUri(logsUriCallback.Success);
            if (AgentSDK.Started)
            {
                var newLogger = _logService.StartSinkHttp(_configurator.LogsUri,
                    _configurator.AgentDisplayName,
                    _configurator.Module,
                    _configurator.MachineId,
                    _configurator.TenantName,
                    string.Empty,
                    _configurator.ModuleId);

                AgentSDK.Instance.SetLogger(newLogger);
                
                AgentSDK.Log.Information("Logger instance has been updated because the Logs Url has been changed to {logsUri}", _configurator.LogsUri);
            }
        }
        
        return Unit.Successful;
    }
    
    /// <summary>
    /// A failed connection restart is logged and swallowed, so this method still succeeds and the
    /// new SignalR address stays on the configurator.
    /// </summary>
    private async Task<Result<BusinessException, Unit>> HandleHubApiEndPoint(string signalRApiEndpoint)
    {
        var oldSignalRApiEndpoint = _configurator.SignalRUri;
        
        var signalRUriCallback = signalRApiEndpoint.TryToUri();
        if (signalRUriCallback.IsFailure)
            return signalRUriCallback.Failure;
            
        if (!signalRUriCallback.Success.IsEqual(oldSignalRApiEndpoint))
        {
            _configurator.SetSignalRUri(signalRUriCallback.Success);
                
            if (AgentSDK.Started)
            {
                try
                {
                    await _webSocketConfigurator.RestartConnectionAsync(_configurator);
                    AgentSDK.Log.Information("SignalR instance has been updated because the SignalR Url has been changed to {signalrUri}", _configurator.SignalRUri);
                }
                catch (Exception exception)
                {
                    AgentSDK.Log.Error(exception, "Failed to restart SignalR connection");
                }
            }
        }

        return Unit.Successful;
    }
    
    /// <summary>
    /// Compares the raw string case-insensitively with the current Uri's AbsoluteUri, which .NET
    /// ends with a slash for a host-only address. Such a value sent without the slash therefore
    /// counts as changed and is passed to SetBaseUri again. A failure from SetBaseUri is returned
    /// as is.
    /// </summary>
    private Result<BusinessException, Unit> HandleSDKApiEndpoint(string sdkApiEndPoint)
    {
        var oldSDKApiEndpoint = _configurator.BaseUri.AbsoluteUri;
        if (!sdkApiEndPoint.Equals(oldSDKApiEndpoint, StringComparison.InvariantCultureIgnoreCase))
        {
            var setBaseApiUriResult = _configurator.SetBaseUri(sdkApiEndPoint);
            if (setBaseApiUriResult.IsFailure)
                return setBaseApiUriResult.Failure;
        }

        return Unit.Successful;
    }
    
    /// <summary>
    /// Mutates the passed settings object as well as returning its endpoint settings, and the cache
    /// write stores that mutated object.
    /// </summary>
    private async Task<Result<Exception, SDKEndpointsSettings>> DownloadEndpointsAsync(SDKRemoteSettings remoteSettings)
    {
        var callback = await RetrieveEndpointServerAddressAsync();
        if (callback.IsFailure)
            return callback.Failure;

        remoteSettings.EndpointSettings = callback.Success;

        FileCacheManager.Set(remoteSettings);

        return remoteSettings.EndpointSettings;
    }
}
