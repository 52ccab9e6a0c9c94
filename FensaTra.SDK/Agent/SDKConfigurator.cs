/*
 * Holds the agent's runtime configuration: identity values, endpoint URIs, HTTP settings, logging
 * and work folder. Values are filled in through internal setters and read back through public
 * properties. The agent token and module id live together in one lazily created settings object,
 * and the machine id is fetched from the environment on first read. Any property backed by null!
 * stays null until its setter has been called, so callers must configure it before reading.
 */
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Modules.Agent;
using FensaTra.SDK.Modules.LiveUpdate;
using System;
using System.Net;
using System.Net.Http;

namespace FensaTra.SDK.Agent
{
    internal class SDKConfigurator
    {
        /// <summary>
        /// Created on the first SetAgentToken or SetModuleId call, so both values can be set in
        /// either order. Until then both getters return null.
        /// </summary>
        private SDKAgentAuthSettings? _sdkLocalSettings = null;
        private Guid _machineId;
        private string? _serialNumber = null;

        public string? AgentToken { get { return GetAgentToken(); } }
        public Guid? ModuleId { get { return GetModuleId(); } }
        public string AgentDisplayName { get; private set; } = null!;
        public string ServiceName { get; private set; } = null!;
        public string AgentType { get; private set; } = null!;
        public string Module { get; private set; } = null!;
        public string TenantName { get; private set; } = null!;
        public TimeSpan? RequestTimeout { get; set; } = null;
        public string? SerialNumber { get { return GetSerialNumber(); } }
        /// <summary>
        /// Guid.Empty means "not loaded yet". If the environment itself returns Guid.Empty, the
        /// machine id is queried again on every read.
        /// </summary>
        internal Guid MachineId
        {
            get
            {
                if (_machineId == Guid.Empty)
                {
                    _machineId = EnvironmentSettings.Instance.GetMachineId();
                }
                return _machineId;
            }
        }
        public LiveUpdateConfiguration? LiveUpdateConfiguration { get; private set; } = null!;
        public string? IdentityScopes { get; set; } = null;
        /// <summary>
        /// RequestRetry defaults to 0 and RequestRetryInterval to TimeSpan.Zero until they are set.
        /// </summary>
        public int RequestRetry { get; set; }
        public TimeSpan RequestRetryInterval { get; set; }
        #region Internal Setters
        internal void SetAgentToken(string token)
        {
            if (_sdkLocalSettings == null)
            {
                _sdkLocalSettings = new SDKAgentAuthSettings();
            }
            _sdkLocalSettings.AgentToken = token;
        }
        internal void SetModuleId(Guid? moduleId)
        {
            if (_sdkLocalSettings == null)
            {
                _sdkLocalSettings = new SDKAgentAuthSettings();
            }
            _sdkLocalSettings.ModuleId = moduleId;
        }
        internal void SetModule(string module)
        {
            Module = module;
        }
        internal void SetTenantName(string tenantName)
        {
            TenantName = tenantName;
        }
        internal void SetAgentDisplayName(string agentDisplayName)
        {
            AgentDisplayName = agentDisplayName;
        }
        internal void SetAgentType(string agentType)
        {
            AgentType = agentType;
        }
        internal void SetServiceName(string serviceName)
        {
            ServiceName = serviceName;
        }
        internal void SetLiveUpdateConfiguration(LiveUpdateConfiguration liveUpdateConfiguration)
        {
            LiveUpdateConfiguration = liveUpdateConfiguration;
        }
        internal void SetSerialNumber(string serialNumber)
        {
            if (_serialNumber == null)
            {
                _serialNumber = "";
            }
            _serialNumber = serialNumber;
        }
        internal void SetRequestTimeout(TimeSpan? requestTimeout)
        {
            RequestTimeout = requestTimeout;
        }
        internal void SetRequestRetry(int requestRetry)
        {
            RequestRetry = requestRetry;
        }
        internal void SetRequestRetryInterval(TimeSpan requestRetryInterval)
        {
            RequestRetryInterval = requestRetryInterval;
        }
        internal void SetIdentityScopes(string identityScopes)
        {
            IdentityScopes = identityScopes;
        }
        #endregion
        #region Private Getters
        private string? GetAgentToken()
        {
            return _sdkLocalSettings?.AgentToken;
        }
        private string? GetSerialNumber()
        {
            return _serialNumber;
        }
        private Guid? GetModuleId()
        {
            return _sdkLocalSettings?.ModuleId;
        }
        #endregion

        #region Default

        internal Uri BaseUri { get; private set; } = null!;
        internal Uri SignalRUri { get; private set; } = null!;
        internal Uri LogsUri { get; private set; } = null!;
        internal IWebProxy? WebProxy { get; private set; } = null;
        internal IHttpClientFactory HttpClientFactory { get; private set; } = null!;

        /// <summary>
        /// Parses the text with TryToUri. On failure it returns the parse error and leaves the
        /// current BaseUri unchanged. On success it stores the Uri and returns Unit.Successful.
        /// </summary>
        internal Result<BusinessException, Unit> SetBaseUri(string baseUri)
        {
            var uri = baseUri.TryToUri();
            if (uri.IsFailure)
                return uri.Failure!;

            BaseUri = uri.Success!;
            return Unit.Successful;
        }

        /// <summary>
        /// Same parse-or-fail rule as SetBaseUri. The Uri overload below assigns without any
        /// parsing.
        /// </summary>
        internal Result<BusinessException, Unit> SetSignalRUri(string signalrUri)
        {
            var uri = signalrUri.TryToUri();
            if (uri.IsFailure)
                return uri.Failure!;

            SignalRUri = uri.Success!;
            return Unit.Successful;
        }

        internal void SetSignalRUri(Uri signalrUri)
        {
            SignalRUri = signalrUri;
        }

        /// <summary>
        /// Same parse-or-fail rule as SetBaseUri, here applied to the logs endpoint.
        /// </summary>
        internal Result<BusinessException, Unit> SetLogsUri(string logsUri)
        {
            var uri = logsUri.TryToUri();
            if (uri.IsFailure)
                return uri.Failure!;

            LogsUri = uri.Success!;
            return Unit.Successful;
        }

        internal void SetLogsUri(Uri logsUri)
        {
            LogsUri = logsUri;
        }

        internal void SetHttpClientFactory(IHttpClientFactory httpClientFactory)
        {
            HttpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Used as the SignalR transport proxy when UseSignalR builds the hub connection. A null
        /// proxy leaves the connection's default behaviour in place.
        /// </summary>
        public void SetProxy(IWebProxy webProxy) => WebProxy = webProxy;
        #endregion

        #region Logs
        public Modules.Logs.Model.LoggingFileConfigModel LoggingFileConfig { get; private set; } = null!;

        /// <summary>
        /// Replaces the whole logging file configuration with a new model built from the three
        /// values.
        /// </summary>
        public void SetLoggingFileConfig(int fileSizeLimitBytes, Modules.Logs.Model.LoggingLevelEnum loggingLevelFile, int retainedFileCountLimit)
        {
            LoggingFileConfig = new Modules.Logs.Model.LoggingFileConfigModel(fileSizeLimitBytes, loggingLevelFile, retainedFileCountLimit);
        }
        #endregion

        #region WorkFolder
        public string WorkFolder { get; private set; } = null!;
        public void SetWorkFolder(string workFolder) => WorkFolder = workFolder;
        #endregion
    }
}
