using FensaTra.SDK.Modules.LiveUpdate.Models;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Modules.LiveUpdate;

/// <summary>
/// The live update of the agent (AgentSDK.LiveUpdate).
/// </summary>
public interface ILiveUpdate
{
    Task<Result<Exception, Unit>> NotifyUpdateStatusAsync(LiveUpdateStatusEnum status, string version, string message = null);
}

public enum LiveUpdateStatusEnum
{
    Success,
    Failed
}

/// <summary>The path the downloaded package is saved at.</summary>
public delegate string FilePathFactory(string packageName, string packageVersion);

/// <summary>Hands the agent the downloaded package to update with.</summary>
public delegate Task OnUpdateCallback(string filePath);

/// <summary>Downloads the package in place of the SDK, answering the path of the file.</summary>
public delegate Task<string> OnDownloadCallback(LiveUpdatePackageInfo packageInfo);

/// <summary>
/// Staged builder. The save path comes first, OnDownloading is optional and returns the same stage,
/// and Build is reachable only after OnUpdating.
/// </summary>
public interface ISetFileSavePathStage
{
    ISetOnUpdatingCallbackStage SaveFileAs(FilePathFactory filePathFactory);
}

public interface ISetOnUpdatingCallbackStage
{
    ISetOnUpdatingCallbackStage OnDownloading(OnDownloadCallback onDownloadCallback);

    IBuildStage OnUpdating(OnUpdateCallback onUpdateCallback);
}

public interface IBuildStage
{
    LiveUpdateConfiguration Build();
}
