/*
 * Tests LiveUpdateUtils against a temporary work folder. It covers the download path layout,
 * Execute's extract-then-abort path, the lastUpdateInfo.txt version record, and folder cleanup.
 * Package builds a zip at the path the utility gives for agent and a version.
 */
using System.IO.Compression;
using lorviNia.LiveUpdate;

namespace Tests;

public class LiveUpdateUtilsTests : IDisposable
{
    private readonly string _workFolder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// The version record sits at the root of the work folder.
    /// </summary>
    private string UpdateInfo => Path.Combine(_workFolder, "lastUpdateInfo.txt");

    private string Package(LiveUpdateUtils utils, string version, params string[] entries)
    {
        var path = utils.GetLiveUpdateDownloadPath("agent", version);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(entry);
        return path;
    }

    [Fact]
    public void Execute_extracts_the_package_then_stops_and_cleans_when_no_installer_can_run()
    {
        var utils = new LiveUpdateUtils(_workFolder);
        var oldPackage = Package(utils, "1.0.0", "old.txt");
        var package = Package(utils, "1.1.0", "readme.txt");

        Assert.Equal(Path.Combine(_workFolder, "LiveUpdateDownloads", "agent-1.1.0.zip"), package);
        // Only readme.txt is inside, so no installer is found and Execute returns false.
        Assert.False(utils.Execute(package, out var error));
        Assert.StartsWith("No .exe file found. Aborting...\nThe download and extract folders were cleaned", error);
        // The older package is gone too, because the whole download folder is cleaned, not just
        // the package that ran.
        Assert.False(File.Exists(oldPackage));

        // an installer is found, but only Windows runs installers
        Assert.False(utils.Execute(Package(utils, "1.2.0", "setup/agent.exe"), out error));
        // The expected text assumes the tests run outside Windows.
        Assert.StartsWith("Running the installer is only supported on Windows.\nThe download and extract folders were cleaned", error);
        // Neither a version record nor the extract folder is left behind.
        Assert.False(File.Exists(UpdateInfo));
        Assert.False(Directory.Exists(Path.Combine(_workFolder, "LiveUpdatePackages")));
    }

    [Fact]
    public void IsLiveUpdateSuccessfull_compares_the_recorded_version_and_removes_the_record()
    {
        var utils = new LiveUpdateUtils(_workFolder);
        // Returns false when there is no record file.
        Assert.False(utils.IsLiveUpdateSuccessfull("2.0.0"));

        File.WriteAllText(UpdateInfo, "2.0.0\n");
        // A trailing newline in the record still matches, and the record is removed after the
        // check.
        Assert.True(utils.IsLiveUpdateSuccessfull("2.0.0"));
        Assert.False(File.Exists(UpdateInfo));

        File.WriteAllText(UpdateInfo, "2.0.0");
        // A mismatch throws with the recorded version first and the current one second, and the
        // record is still removed.
        var error = Assert.Throws<LiveUpdateFailedException>(() => utils.IsLiveUpdateSuccessfull("1.9.0"));
        Assert.Equal("The last update was not successful. Versions are different from 2.0.0 to 1.9.0", error.Message);
        Assert.False(File.Exists(UpdateInfo));
    }

    [Fact]
    public void IsLiveUpdateSuccessfull_with_actions_calls_the_success_or_the_fail_action()
    {
        var utils = new LiveUpdateUtils(_workFolder);
        var calls = new List<string>();

        File.WriteAllText(UpdateInfo, "2.0.0");
        // Traced: the matching record calls success, the mismatch passes its message to the fail
        // action, and the third call finds no record and calls neither.
        utils.IsLiveUpdateSuccessfull("2.0.0", () => calls.Add("success"), calls.Add);
        File.WriteAllText(UpdateInfo, "2.0.0");
        utils.IsLiveUpdateSuccessfull("1.9.0", () => calls.Add("success"), calls.Add);
        utils.IsLiveUpdateSuccessfull("1.9.0", () => calls.Add("success"), calls.Add);

        Assert.Equal(["success", "The last update was not successful. Versions are different from 2.0.0 to 1.9.0"], calls);
        Assert.False(File.Exists(UpdateInfo));
    }

    [Fact]
    public void ClearOldExtractedFiles_and_CleaFolder_remove_their_folder()
    {
        var utils = new LiveUpdateUtils(_workFolder);
        Directory.CreateDirectory(Path.Combine(_workFolder, "LiveUpdatePackages", "setup"));
        Directory.CreateDirectory(Path.Combine(_workFolder, "LiveUpdateDownloads"));

        // Removes LiveUpdatePackages together with its subfolders.
        utils.ClearOldExtractedFiles();
        utils.CleaFolder("LiveUpdateDownloads");
        // Cleaning a folder that does not exist does not throw.
        utils.CleaFolder("missing");

        Assert.Empty(Directory.GetFileSystemEntries(_workFolder));
    }

    public void Dispose() => Directory.Delete(_workFolder, true);
}
