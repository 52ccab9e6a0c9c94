/*
 * Identifies the package to fetch for a live update by name and version.
 */
namespace FensaTra.SDK.Modules.LiveUpdate.Models;

public class LiveUpdatePackageInfo
{
    public string PackageName { get; set; }
    public string PackageVersion { get; set; }
}
