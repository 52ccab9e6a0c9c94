namespace FensaTra.SDK.Setup;

using torrelio.Agents.Sdk.Modules.BootLogs;
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Agent;
using FensaTra.SDK.Agent.Logs.Listeners;
using FensaTra.SDK.Common.Base.FileCache;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Common.WebSocket;
using FensaTra.SDK.Modules.Agent;
using FensaTra.SDK.Modules.Agent.Listeners;
using FensaTra.SDK.Modules.Event;
using FensaTra.SDK.Modules.Logs;
using FensaTra.SDK.Modules.Logs.Extensions;
using FensaTra.SDK.Modules.Logs.Listeners;
using FensaTra.SDK.Modules.LiveUpdate;
using FensaTra.SDK.Modules.LiveUpdate.Listeners;

/// <summary>
/// Represents the EVVETO Agent SDK, providing methods to configure, start, and manage the agent.
/// </summary>
/// <remarks>
/// The <see cref="AgentSDK"/> class is a singleton that encapsulates the configuration and lifecycle
/// management of the EVVETO Agent. It allows users to set up required parameters, start the agent service,
/// and interact with logging and event modules.
/// </remarks>
public class AgentSDK
{
    /// <summary>
    /// This is kept for the life of the instance. Setup mutates it in place and StartAsync reads
    /// it, so a second Setup call starts from the values set by the first.
    /// </summary>
    private readonly AgentSDKOptions _agentOptions = new();
    /// <summary>
    /// It is static, so Dispose leaves it alone and every later container reads the same settings.
    /// </summary>
    internal static readonly SDKConfigurator Configuration = new();
    internal static readonly WebSocketConfigurator WebSocketConfigurator = new();

    /// <summary>
    /// These stay null until the matching setter runs, and the public getters return that null
    /// before then.
    /// </summary>
    private static ILogger? _logger;
    private static IEvent? _event;
    private static ILiveUpdate? _liveUpdate;
    /// <summary>
    /// This starts at DateTime.MinValue, so the first StartAsync always passes the one-minute
    /// check.
    /// </summary>
    private static DateTime _lastStartCall;

    private static Lazy<AgentSDK?>? _instance = new(() => new AgentSDK());
    private bool _setupWasCalled;
    private bool _setupWasCalledWithAuthenticationProperties;
    private SDKContainer _container = default!; // Suppress warning, it is not null
    private AgentSDK()
    {
    }

    /// <summary>
    /// Sets the logger instance for the agent.
    /// </summary>
    internal void SetLogger(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Gets the logger instance for the agent.
    /// </summary>
    public static ILogger Log => _logger!;

    /// <summary>
    /// Sets the event sender instance for the agent.
    /// </summary>
    internal void SetEventSender(IEvent eventSender)
    {
        _event = eventSender;
    }

    /// <summary>
    /// Gets the event sender instance for the agent.
    /// </summary>
    public static IEvent Event => _event!;

    /// <summary>
    /// Sets the live update instance for the agent.
    /// </summary>
    internal void SetLiveUpdate(ILiveUpdate liveUpdate)
    {
        _liveUpdate = liveUpdate;
    }

    /// <summary>
    /// Gets the live update instance for the agent.
    /// </summary>
    public static ILiveUpdate LiveUpdate => _liveUpdate!;

    /// <summary>
    /// Set only after a fully successful StartAsync, and never cleared here.
    /// </summary>
    internal static bool Started { get; private set; }

    /// <summary>
    /// Gets the singleton instance of the AgentSDK.
    /// </summary>
    public static AgentSDK Instance => _instance!.Value;

    /// <summary>
    /// Configures the agent with the required parameters.
    /// </summary>
    /// <param name="agentOptionsFactory">Action to configure the agent options.</param>
    /// <param name="withAuthenticationProperties">
    /// Specifies whether to configure authentication properties. Defaults to <see langword="true"/>.
    /// </param>
    /// <returns>
    /// A result containing the configured <see cref="AgentSDK"/> instance on success,
    /// or an exception on failure.
    /// </returns>
    /// <remarks>
    /// This method must be called before starting the agent service.
    /// </remarks>
    public Result<Exception, AgentSDK> Setup(Action<AgentSDKOptions> agentOptionsFactory, bool withAuthenticationProperties = true)
    {
        agentOptionsFactory(_agentOptions); // Passed by reference

        // With withAuthenticationProperties false, OrganizationId and TenantName are not required;
        // StartAsync(tenantName, organizationId) supplies them later.
        Result<Exception, Unit> validationResult = _agentOptions.Validate(withAuthenticationProperties);
        if (validationResult.IsFailure)
        {
            return validationResult.Failure;
        }

        // Validation failures return before Configuration is touched, and a bad base URI returns
        // before the other settings are copied.
        Result<BusinessException, Unit> result = Configuration.SetBaseUri(_agentOptions.BaseUri);
        if (result.IsFailure)
        {
            return result.Failure;
        }

        Configuration.SetWorkFolder(_agentOptions.WorkFolder);
        Configuration.SetLoggingFileConfig(
            _agentOptions.FileSizeLimitBytes,
            _agentOptions.LoggingLevelFile,
            _agentOptions.RetainedFileCountLimit);
        Configuration.SetModule(_agentOptions.Module);
        Configuration.SetAgentDisplayName(_agentOptions.AgentDisplayName);
        Configuration.SetServiceName(_agentOptions.ServiceName);
        Configuration.SetProxy(_agentOptions.WebProxy);
        Configuration.SetAgentType(_agentOptions.AgentType);
        Configuration.SetLiveUpdateConfiguration(_agentOptions.LiveUpdateConfiguration);
        Configuration.SetIdentityScopes(_agentOptions.IdentityScopes);
        Configuration.SetRequestTimeout(_agentOptions.RequestTimeout);
        Configuration.SetRequestRetry(_agentOptions.RequestRetry);
        Configuration.SetRequestRetryInterval(_agentOptions.RequestRetryInterval);
        Configuration.SetHttpClientFactory(_agentOptions.HttpClientFactory);

        // Without this flag StartAsync() refuses to run; the two-argument StartAsync sets it too.
        if (withAuthenticationProperties)
        {
            Configuration.SetTenantName(_agentOptions.TenantName);
            _setupWasCalledWithAuthenticationProperties = true;
        }

        // Every Setup builds a fresh container from the static Configuration, and Configure runs
        // before the modules are added.
        _container = new SDKContainer(Configuration);
        _container.Configure();

        _container.UseLogs(10 * 1024 * 1024, 2, 10 * 1024 * 1024, 2, 3, 12000);
        _container.UseEvents();
        _container.UseLiveUpdates();
        // Set last, so a Setup that fails part-way does not enable StartAsync unless an earlier
        // Setup succeeded.
        _setupWasCalled = true;

        return _instance!.Value!;
    }

    /// <summary>
    /// Starts the agent service with the specified tenant name and organization ID.
    /// </summary>
    /// <param name="tenantName">The tenant name that isolates the group of agents.</param>
    /// <param name="organizationId">The organization ID associated with the agents.</param>
    /// <remarks>
    /// It creates and updates the agent, syncs logging settings, and configures the agent's behavior.
    /// </remarks>
    public async Task<Result<Exception, string>> StartAsync(string tenantName, string organizationId)
    {
        // The options are changed before validation, so they keep these values even when
        // validation fails.
        _agentOptions.SetOrganizationId(organizationId);
        _agentOptions.SetTenantName(tenantName);
        Result<Exception, Unit> validationResult = _agentOptions.Validate(true);
        if (validationResult.IsFailure)
        {
            return validationResult.Failure;
        }

        Configuration.SetTenantName(tenantName);
        _setupWasCalledWithAuthenticationProperties = true;

        return await StartAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Starts the agent service.
    /// </summary>
    /// <remarks>
    /// This method must be called after <see cref="Setup(Action{AgentSDKOptions}, bool)"/> .
    /// It creates and updates the agent, syncs logging settings, and configures the agent's behavior.
    /// </remarks>
    public async Task<Result<Exception, string>> StartAsync()
    {
        if (!_setupWasCalled)
        {
            return new SetupNotCalledException();
        }

        if (!_setupWasCalledWithAuthenticationProperties)
        {
            Log.Error($"You must configure the authentication properties before initializing the SDK.");
            return new AuthPropertiesNotSetupException();
        }

        // Calls less than a minute apart are refused. A second call 20 seconds after the first
        // logs an error, blocks the calling thread for 5 seconds and fails.
        if (DateTime.UtcNow < _lastStartCall.AddMinutes(1))
        {
            // Abs keeps the count positive if the clock was set back.
            int timeElapsedLastCallInSeconds = (int)Math.Abs((DateTime.UtcNow - _lastStartCall).TotalSeconds);

            string msg = $"Start already has been called {timeElapsedLastCallInSeconds} seconds ago. " +
                "This behavior is not valid because it was called very recently so the start will be ignored.";
            Log.Error(msg);

            Thread.Sleep(5000); // Sleep for 5 seconds to avoid infinite loop
            return new LoopWarningException(msg);
        }

        // The time is stamped before the steps that can fail, so a start that fails at
        // authentication still blocks retries for a minute.
        _lastStartCall = DateTime.UtcNow;

        Log.Information("Initializing SDK...");

        var authResult = await _container.AgentService.AuthAgentAsync(_agentOptions);
        if (authResult.IsFailure)
        {
            return authResult.Failure;
        }

        // The boot logger stays on from here until every listener is registered, and is then
        // turned off.
        Result<Exception, Unit> bootLoggerResult = BootLogger.EnableBootLogger(_container, Configuration, _agentOptions);
        if (bootLoggerResult.IsFailure)
        {
            return bootLoggerResult.Failure;
        }

        // Removing first keeps repeated starts from subscribing twice; removing a handler that is
        // not subscribed does nothing.
        _container.RemoteSettingsService.AgentWasRemoved -= WhenAgentIsRemoved;
        _container.RemoteSettingsService.AgentWasRemoved += WhenAgentIsRemoved;
        var remoteSettingsResult = await _container.RemoteSettingsService.DownloadRemoteSettingsAsync();
        if (remoteSettingsResult.IsFailure)
        {
            return remoteSettingsResult.Failure;
        }

        Result<Exception, Unit> startLogsResult = _container.StartSinkLogs(Configuration, _agentOptions);
        if (startLogsResult.IsFailure)
        {
            return startLogsResult.Failure;
        }

        await _container.AgentService.UpdateAgentAsync(_agentOptions);
        _container.TasksService.UseRemoteSettingsTask();
        _container.TasksService.UseTasks(_agentOptions.MonitoringDynamicData);
        _container.WebSocketConfigurator.UseSignalR(Configuration, (config) =>
        {
            config.RegisterListener<LogConfigUpdatedListener>(_container);
            config.RegisterListener<AgentHasBeenRemovedListener>(_container);
            config.RegisterListener<AgentRestartListener>(_container.ServerApi.Agent);
            config.RegisterListener<AgentStopListener>(_container.ServerApi.Agent);
            config.RegisterListener<AgentStartListener>(_container.ServerApi.Agent);
            config.RegisterListener<LiveUpdateAgentUpdateListener>(_container);

            // A null or empty list registers no generic listener.
            foreach (var param in _agentOptions?.GenericListenersParams ?? [])
            {
                config.RegisterListener<GenericListener>(param);
            }
        });

        // Startup logs config
        BootLogger.DisableBootLogger();

        Started = true;
        // The returned token comes from the file cache, not from the authentication result.
        return GetAgentToken();
    }

    /// <summary>
    /// This works after Setup without StartAsync when a cached authentication already exists. An
    /// absent cache gives UnauthenticatedAgentException.
    /// </summary>
    public Result<Exception, string> GetAgentToken()
    {
        if (!_setupWasCalled)
        {
            return new SetupNotCalledException();
        }

        // Getting saved settings in file
        Result<Exception, SDKAgentAuthSettings?> result = FileCacheManager.Get<SDKAgentAuthSettings>(true);
        if (result.IsFailure)
        {
            return result.Failure;
        }

        if (result.Success == null)
        {
            return new UnauthenticatedAgentException("The agent has not been authenticated yet");
        }

        return result.Success.AgentToken;
    }

    /// <summary>
    /// Raised by the remote settings service; this blocks until the WebSocket connection has
    /// stopped.
    /// </summary>
    private void WhenAgentIsRemoved(object? sender, EventArgs e)
    {
        _container.SuspendAllSuspendableServices();
        WebSocketExtension.StopConnectionAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Resets the SDK settings by deleting stored configuration files.
    /// </summary>
    /// <remarks>
    /// This method removes the agent settings, remote settings, and log related settings 
    /// from the configured file path. After resetting, the agent requires reinitialization.
    /// </remarks>
    public Result<Exception, Unit> Reset() => _container.FileService.DeleteSettingsFiles();

    /// <summary>
    /// This only drops the singleton reference. The static configuration, the services and Started
    /// keep their values.
    /// </summary>
    public void Dispose()
    {
        if (_instance is not null)
        {
            _instance = null;
        }
    }
}
