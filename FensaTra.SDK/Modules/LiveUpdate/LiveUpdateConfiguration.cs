/*
 * Holds the three delegates the live update service uses to name the package file, download the
 * package and apply the update.
 */
namespace FensaTra.SDK.Modules.LiveUpdate;

public class LiveUpdateConfiguration
{
    public FilePathFactory FilePathFactory { get; set; }
    public OnUpdateCallback OnUpdateCallback { get; set; }
    public OnDownloadCallback OnDownloadCallback { get; set; }
}
