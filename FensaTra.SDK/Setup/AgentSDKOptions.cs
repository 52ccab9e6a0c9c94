using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Net.Http;
using FensaTra.SDK.Common.Exceptions;
using FensaTra.SDK.Modules.Agent.Api.Options;
using FensaTra.SDK.Modules.Agent.Models;
using FensaTra.SDK.Modules.LiveUpdate;
using FensaTra.SDK.Modules.Logs.Model;
using FensaTra.SDK.Common.Helpers;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Setup;

/// <summary>
/// Used to configure the SDK with predetermined options
/// </summary>
public class AgentSDKOptions
{
  /// <summary>
  /// Represents the base URI for the SDK, exposed to the "SetServerAddress()" method
  /// </summary>
  public string BaseUri { get; private set; }

  /// <summary>
  /// Represents the file size limit in bytes for the log file, exposed to the "SetLoggingFileConfig()" method.
  /// Must be at least 1 megabyte.
  /// </summary>
  public int FileSizeLimitBytes { get; private set; } = 10 * 1024 * 1024;

  /// <summary>
  /// Represents the logging level for the file, exposed to the "SetLoggingFileConfig()" method
  /// </summary>
  public LoggingLevelEnum LoggingLevelFile { get; private set; } = LoggingLevelEnum.Error;

  /// <summary>
  /// Represents the maximum number of log files that will be retained, exposed to the "SetLoggingFileConfig()" method
  /// </summary>
  public int RetainedFileCountLimit { get; private set; } = 100;

  /// <summary>
  /// Represents the display name of agent, exposed to the "SetAgentDisplayName()" method
  /// </summary>
  public string AgentDisplayName { get; private set; }

  /// <summary>
  /// Represents the name of service, exposed to the "SetServiceName()" method
  /// </summary>
  public string ServiceName { get; private set; }

  /// <summary>
  /// Represents the module name of agent, exposed to the "SetModule()" method
  /// </summary>
  public string Module { get; private set; }

  /// <summary>
  /// AgentType and HostType have no default, and Validate requires both.
  /// </summary>
  public string AgentType { get; private set; }
  public string HostType { get; private set; }
  /// <summary>
  /// Represents the version of agent, must be in the format "1.0.0.0", exposed to the "SetVersion()" method
  /// </summary>
  public string Version { get; private set; }

  /// <summary>
  /// OrganizationId and TenantName are required only when Validate is called with true.
  /// </summary>
  public string OrganizationId { get; private set; }

  public string TenantName { get; private set; }

  /// <summary>
  /// A relative folder resolves against the process's current directory when used.
  /// </summary>
  public string WorkFolder { get; private set; } = "./";

  public IWebProxy WebProxy { get; private set; }

  public List<DynamicData> HardwareDynamicData { get; private set; }

  public List<DynamicData> HostDynamicData { get; private set; }

  public List<DynamicData> MonitoringDynamicData { get; private set; }

  /// <summary>
  /// The properties from here on have public setters, so they can be set without the fluent methods
  /// and whatever those do.
  /// </summary>
  public LiveUpdateConfiguration LiveUpdateConfiguration { get; set; }

  public TimeSpan? RequestTimeout { get; set; }

  public IHttpClientFactory HttpClientFactory { get; set; }

  public List<GenericListenerParams> GenericListenersParams { get; set; }

  /// <summary>
  /// The defaults are 2 retries 30 seconds apart. Validate checks neither value.
  /// </summary>
  public int RequestRetry { get; set; } = 2;

  public TimeSpan RequestRetryInterval { get; set; } = TimeSpan.FromSeconds(30);

  /// <summary>
  /// Represents the identity server scopes, exposed to the "SetIdentityScopes()" method
  /// </summary>
  public string IdentityScopes { get; set; }

  public string ParentToken { get; set; }

  public string InstallationId { get; private set; }
  /// <summary>
  /// Executes validations on the current models validating its fields format
  /// </summary>
  /// <returns>A failure with the first validation error found, or success when all fields are valid</returns>
  internal Result<Exception, Unit> Validate(bool validateAllProperties)
  {
    // Properties are looked up by name. A renamed property still listed here makes GetProperty
    // return null, so validation fails as null or empty. A listed property that is not a string
    // fails the same way, through "as string".
    var propertyTypeInfo = GetType();

    var properties = new List<string>
    {
      "AgentDisplayName", "ServiceName", "Version", "Module", "AgentType", "HostType", "BaseUri", "WorkFolder", "IdentityScopes"
    };
    if (validateAllProperties)
    {
      properties.Add("OrganizationId");
      properties.Add("TenantName");
    }

    // Validation stops at the first failure, and the null checks run before the regexes, so
    // ServiceName and Version are non-null below.
    foreach (var property in properties)
    {
      var validationPropertyResult =
        Throw.IfNullOrEmpty<NullOrEmptyException>(propertyTypeInfo.GetProperty(property)?.GetValue(this) as string,
          property);
      if (validationPropertyResult.IsFailure)
        return validationPropertyResult.Failure;
    }

    // The name is one or more words of letters, digits, _, . or - separated by whitespace, at most
    // 101 words. "example-agent" and "print spool" pass; " example" and "agent!" fail.
    var validateServiceNameResult = ServiceName.ValidateByRegex("^[A-Za-z0-9_.-]+(\\s+[A-Za-z0-9_.-]+){0,100}$");
    if (validateServiceNameResult.IsFailure)
      return validateServiceNameResult.Failure;

    var validateVersionResult = Version.ValidateByRegex("^(\\d+)\\.(\\d+)\\.(\\d+)$");
    if (validateVersionResult.IsFailure)
      return validateVersionResult.Failure;

    // Checked against 0 and 5000; the default of 100 passes.
    var validateRetainedFileCountLimitResult = Throw.IfOutOfRange<OutOfRangeException>(RetainedFileCountLimit, 0, 5000, nameof(RetainedFileCountLimit));
    if (validateRetainedFileCountLimitResult.IsFailure)
      return validateRetainedFileCountLimitResult.Failure;

    // 1 * 1024 * 1024 is 1,048,576 bytes, and the 10,485,760-byte default passes.
    var validateFileSizeLimitBytesResult = Throw.IfLessThan<OutOfRangeException>(FileSizeLimitBytes, 1 * 1024 * 1024, nameof(FileSizeLimitBytes));
    if (validateFileSizeLimitBytesResult.IsFailure)
      return validateFileSizeLimitBytesResult.Failure;

    var validateWorkFolderResult = ValidateWorkFolder();
    if (validateWorkFolderResult.IsFailure)
      return validateWorkFolderResult.Failure;

    return Unit.Successful;
  }
  public AgentSDKOptions SetServerAddress(string baseUri)
  {
    BaseUri = baseUri;

    return this;
  }

  /// <summary>
  /// Sets an agent display name for the SDK.
  /// </summary>
  /// <param name="displayName">The agent display name value</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetAgentDisplayName(string displayName)
  {
    AgentDisplayName = displayName;

    return this;
  }

  /// <summary>
  /// Sets a service name for the middleware.
  /// </summary>
  /// <param name="serviceName">The service name value</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetServiceName(string serviceName)
  {
    ServiceName = serviceName;

    return this;
  }

  /// <summary>
  /// Sets a module name for the middleware.
  /// </summary>
  /// <param name="moduleName">The module name value</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetModule(string moduleName)
  {
    Module = moduleName;

    return this;
  }

  /// <summary>
  /// Sets a agent V3 type for the middleware.
  /// </summary>
  /// <param name="agentType">The agent V3 type</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetAgentType(string agentType)
  {
    AgentType = agentType;

    return this;
  }

  /// <summary>
  /// Sets a host type for the middleware.
  /// </summary>
  /// <param name="hostType">The host type</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetHostType(string hostType)
  {
    HostType = hostType;

    return this;
  }

  /// <summary>
  /// Sets a version for the middleware.
  /// </summary>
  /// <param name="version">The version value</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetVersion(string version)
  {
    Version = version;

    return this;
  }

  /// <summary>
  /// Sets an organization id for the middleware.
  /// </summary>
  /// <param name="organizationId">The organization id value</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>

  public AgentSDKOptions SetOrganizationId(string organizationId)
  {
    OrganizationId = organizationId;

    return this;
  }

  /// <summary>
  /// Sets a tenant name for the middleware.
  /// </summary>
  /// <param name="tenantName">The tenant name value</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetTenantName(string tenantName)
  {
    TenantName = tenantName;

    return this;
  }

  /// <summary>
  /// Configures log file
  /// </summary>
  /// <param name="fileSizeLimitBytes">Defines the maximum volume of bytes for the log file.</param>
  /// <param name="loggingLevelFile">Define the level of logging to be written</param>
  /// <param name="retainedFileCountLimit">Determines the maximum number of log files retained</param>
  public AgentSDKOptions SetLoggingFileConfig(
    int fileSizeLimitBytes = 10 * 1024 * 1024,
    LoggingLevelEnum loggingLevelFile = LoggingLevelEnum.Error,
    int retainedFileCountLimit = 100
  )
  {
    FileSizeLimitBytes = fileSizeLimitBytes;
    LoggingLevelFile = loggingLevelFile;
    RetainedFileCountLimit = retainedFileCountLimit;

    return this;
  }

  /// <summary>
  /// Sets a working folder for the SDK.
  /// </summary>
  /// <param name="workFolder">The folder where the SDK will run, if not set, the SDK will run
  /// in the current folder.
  /// </param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetWorkFolder(string workFolder)
  {
    WorkFolder = workFolder;

    return this;
  }

  /// <summary>
  /// Sets the proxy used with http client calls.
  /// </summary>
  /// <param name="webProxy">Proxy to be used with http calls</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetProxy(IWebProxy webProxy)
  {
    WebProxy = webProxy;

    return this;
  }

  public AgentSDKOptions SetParentToken(string parentToken)
  {
    // Empty is stored as null, so later code needs to check only for null.
    if (string.IsNullOrEmpty(parentToken))
      ParentToken = null;
    else
      ParentToken = parentToken;

    return this;
  }

  public AgentSDKOptions SetInstallationId(string installationId)
  {
    InstallationId = installationId;

    return this;
  }

  public AgentSDKOptions AddLiveUpdate(Func<LiveUpdateConfigurationBuilder, LiveUpdateConfiguration> configureLiveUpdate)
  {
    var configuration = new LiveUpdateConfigurationBuilder();
    // Each call uses a fresh builder, and a later call replaces the earlier configuration.
    LiveUpdateConfiguration = configureLiveUpdate(configuration);

    return this;
  }

  /// <summary>
  /// Sets configurations of identity server
  /// </summary>
  /// <param name="identityScopes">Determines identity scopes settings for identity server</param>
  /// <returns>An instance of AgentSDKOptions representing the current configuration</returns>
  public AgentSDKOptions SetIdentityScopes(string identityScopes)
  {
    IdentityScopes = identityScopes;
    return this;
  }

  /// <summary>
  /// Once set, the timeout is non-null, which is what makes the HTTP client apply it.
  /// </summary>
  public AgentSDKOptions SetRequestTimeout(TimeSpan requestTimeout)
  {
    RequestTimeout = requestTimeout;

    return this;
  }
  public AgentSDKOptions SetRequestRetry(int requestRetry)
  {
    RequestRetry = requestRetry;

    return this;
  }

  public AgentSDKOptions SetRequestRetryInterval(TimeSpan requestRetryInterval)
  {
    RequestRetryInterval = requestRetryInterval;

    return this;
  }

  public AgentSDKOptions AddHardwareDynamicData(DynamicData dynamicData)
  {
    // The dynamic data lists stay null until something is added.
    HardwareDynamicData ??= new List<DynamicData>();
    HardwareDynamicData.Add(dynamicData);

    return this;
  }

  public AgentSDKOptions AddRangeHardwareDynamicData(List<DynamicData> dynamicDataList)
  {
    HardwareDynamicData ??= new List<DynamicData>();
    // List.AddRange throws ArgumentNullException for a null list.
    HardwareDynamicData.AddRange(dynamicDataList);

    return this;
  }

  public AgentSDKOptions AddHostDynamicData(DynamicData dynamicData)
  {
    HostDynamicData ??= new List<DynamicData>();
    HostDynamicData.Add(dynamicData);

    return this;
  }

  public AgentSDKOptions AddRangeHostDynamicData(List<DynamicData> dynamicDataList)
  {
    HostDynamicData ??= new List<DynamicData>();
    HostDynamicData.AddRange(dynamicDataList);

    return this;
  }

  /// <summary>
  /// Called with no arguments, this still creates an empty list; an explicit null array adds
  /// nothing.
  /// </summary>
  public AgentSDKOptions AddMonitoringDynamicData(params DynamicData[] dynamicDataList)
  {
    if (MonitoringDynamicData == null)
      MonitoringDynamicData = new List<DynamicData>();

    if (dynamicDataList != null)
      MonitoringDynamicData.AddRange(dynamicDataList);

    return this;
  }

  public AgentSDKOptions SetHttpClientFactory(IHttpClientFactory clientFactory)
  {
    HttpClientFactory = clientFactory;

    return this;
  }

  public AgentSDKOptions AddGenericListeners(params GenericListenerParams[] genericListenerParams)
  {
    GenericListenersParams ??= new List<GenericListenerParams>();
    // A null array reaches AddRange, which throws ArgumentNullException.
    GenericListenersParams.AddRange(genericListenerParams);

    return this;
  }

  #region Private methods
  /// <summary>
  /// Checks access to the work folder, then that the longest paths the SDK will write stay within
  /// length limits. Any exception is logged and becomes WorkFolderUnhandledException.
  /// </summary>
  private Result<Exception, Unit> ValidateWorkFolder()
  {
    try
    {
      var checkAccessControlResult = WorkFolder.CheckAccessControl();
      if (checkAccessControlResult.IsFailure)
        return checkAccessControlResult.Failure;

      var sdkSettingsDirectoryPath = Path.Combine(WorkFolder, "AgentSDK", "settings");
      
      var checkSdkRemoteSettingsPathLength = Path.Combine(sdkSettingsDirectoryPath, "sdk-remote-settings").CheckPathLength(true);
      if (checkSdkRemoteSettingsPathLength.IsFailure)
        return checkSdkRemoteSettingsPathLength.Failure;

      var checkSdkLocalSettingsPathLength = Path.Combine(sdkSettingsDirectoryPath, "sdk-local-settings").CheckPathLength(true);
      if (checkSdkLocalSettingsPathLength.IsFailure)
        return checkSdkLocalSettingsPathLength.Failure;

      // The pattern text has as many characters as the file name it formats to, so the length
      // check matches real event files.
      var eventBufferPath = Path.Combine(Path.Combine(WorkFolder, "events"), "yyyyMMddTHH-mm-ss-fff.txt");
      var checkBufferPathLength = eventBufferPath.CheckPathLength(true);
      if (checkBufferPathLength.IsFailure)
        return checkBufferPathLength.Failure;
    }
    catch (Exception ex)
    {
      // This goes through AgentSDK.Log, so the logger has to be set before Validate can reach
      // here.
      AgentSDK.Log.Error(ex, "Error while trying to validate SDK work folder path.");
      return new WorkFolderUnhandledException(ex.Message);
    }

    return Unit.Successful;
  }
  #endregion
}
