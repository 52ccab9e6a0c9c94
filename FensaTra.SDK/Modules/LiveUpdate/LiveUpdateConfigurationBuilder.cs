/*
 * Builds a LiveUpdateConfiguration through staged interfaces. SaveFileAs sets the file path
 * factory and returns the callback stage, where an optional download callback can be set before
 * OnUpdating moves on to the build stage. Every step writes into one configuration object, and
 * Build returns that same instance rather than a copy.
 */
using FensaTra.SDK.Modules.LiveUpdate.Models;


namespace FensaTra.SDK.Modules.LiveUpdate;

public class LiveUpdateConfigurationBuilder :
    ISetFileSavePathStage,
    ISetOnUpdatingCallbackStage,
    IBuildStage
{
    readonly LiveUpdateConfiguration _configuration;

    internal LiveUpdateConfigurationBuilder()
    {
        _configuration = new LiveUpdateConfiguration();
    }

    public ISetOnUpdatingCallbackStage SaveFileAs(FilePathFactory filePathFactory)
    {
        _configuration.FilePathFactory = filePathFactory;
        return this;
    }

    /// <summary>
    /// Explicit implementation, so it is reachable only through an ISetOnUpdatingCallbackStage
    /// reference, and it may be called again to replace the download callback.
    /// </summary>
    ISetOnUpdatingCallbackStage ISetOnUpdatingCallbackStage.OnDownloading(OnDownloadCallback onDownloadCallback)
    {
        _configuration.OnDownloadCallback = onDownloadCallback;
        return this;
    }

    IBuildStage ISetOnUpdatingCallbackStage.OnUpdating(OnUpdateCallback onUpdateCallback)
    {
        _configuration.OnUpdateCallback = onUpdateCallback;
        return this;
    }

    LiveUpdateConfiguration IBuildStage.Build()
    {
        return _configuration;
    }
}
