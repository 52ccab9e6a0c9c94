/*
 * Carries out live updates. It obtains an update package either through the host's download
 * callback or by downloading it from the server API and writing it to the path given by the
 * configured factory, and that path is later passed to the update callback. It also sends
 * update-status notifications to the server and hands out one cached LiveUpdateProvider bound to
 * itself. Errors from the download callback and from saving to disk are returned as Result
 * failures carrying the exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FensaTra.SDK.Modules.LiveUpdate.Models;
using FensaTra.SDK.Setup;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Common.Helpers;
using System.Linq;

namespace FensaTra.SDK.Modules.LiveUpdate.Services;

internal class LiveUpdateService
{
    private ILiveUpdate _liveUpdateProvider;
    private readonly ServerApi _serverApi;
    private readonly LiveUpdateConfiguration _configuration;

    public LiveUpdateService(ServerApi serverApi, LiveUpdateConfiguration configuration)
    {
        _serverApi = serverApi;
        _configuration = configuration;
    }

    public async Task<Result<Exception, string>> DownloadPackageAndSaveFileAsync(LiveUpdatePackageInfo packageInfo)
    {
        // A configured download callback replaces the built-in download entirely. Its result,
        // including its file path, is returned as is, and neither the server API nor
        // FilePathFactory is used.
        if (_configuration.OnDownloadCallback != null)
        {

            try
            {
                return await _configuration.OnDownloadCallback(packageInfo);
            }
            catch (Exception ex)
            {
                AgentSDK.Log.Error(ex, "An error happen while tryng to save the download package");
                return ex;
            }
        }

        var downloadingResult = await _serverApi.LiveUpdate.DownloadPackageAsync(packageInfo.PackageName, packageInfo.PackageVersion);
        if (downloadingResult.IsFailure)
            return downloadingResult.Failure;
        // The using declaration disposes the downloaded stream when the method returns, on both
        // the success path and the save-failure path.
        using var package = downloadingResult.Success;
        // This call is outside the try block, so an exception from the factory propagates to the
        // caller instead of becoming a failure result.
        var filePath = _configuration.FilePathFactory(packageInfo.PackageName, packageInfo.PackageVersion);
        try
        {
            await SaveStreamToFile(package, filePath);
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "An error happen while tryng to save the download package to file {PackageFilePath}", filePath);
            return ex;
        }

        return filePath;
    }

    /// <summary>
    /// The update callback is not null-checked here, so the configuration must have
    /// OnUpdateCallback set before an update arrives.
    /// </summary>
    public Task TriggerUpdateCallback(string filePath)
    {
        return _configuration.OnUpdateCallback(filePath);
    }

    public async Task<Result<Exception, Unit>> NotifyUpdateStatusAsync(LiveUpdateStatusEnum status, string version, string message)
    {
        var result = await _serverApi.LiveUpdate.NotifyUpdateStatusAsync(status, version, message);

        // Here Success is the API response's boolean flag, not a Result value. On failure the
        // error list is joined with ", " into one exception message; for example, errors "A" and
        // "B" give "A, B".
        if (result.Success)
        {
            AgentSDK.Log.Debug("Notification to update LiveUpdate status sent successfully");
            return Unit.Successful;
        }

        AgentSDK.Log.Error("Failed to send notification to update LiveUpdate status with erros: {@ApiErrors}", result.Errors);
        return new Exception(string.Join(", ", result.Errors));
    }

    public ILiveUpdate GetLiveUpdateProvider()
    {
        // The provider is created on the first call, and later calls return the same instance.
        if (_liveUpdateProvider == null)
        {
            _liveUpdateProvider = new LiveUpdateProvider(this);
        }

        return _liveUpdateProvider;
    }

    private async Task SaveStreamToFile(Stream package, string filePath)
    {
        // GetDirectoryName yields an empty string or null for a bare file name; in that case no
        // folder is created and the file is written relative to the current directory.
        string directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // File.Create overwrites any existing file at this path.
        using (FileStream fileStream = File.Create(filePath))
        {
            await package.CopyToAsync(fileStream);
        }
    }
}
