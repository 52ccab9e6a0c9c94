/*
 * Installs a downloaded update package on Windows and records the version so the next start can
 * confirm the update. Execute deletes other downloads, unpacks the zip into a fresh extract
 * folder, takes the first installer file found, checks it with the signature callback and runs it
 * hidden with the collected arguments under a timeout. GetLiveUpdateDownloadPath has to be called
 * before Execute, because it stores the version that is written to lastUpdateInfo.txt just before
 * the installer starts. Later, the IsLiveUpdateSuccessfull overloads compare that file with the
 * running version and delete it. All folders are resolved against the work folder given to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Versioning;

namespace lorviNia.LiveUpdate
{
    public class LiveUpdateUtils
    {
        /// <summary>
        /// Returns true when the file may be run; errorMessage carries the explanation in either
        /// case.
        /// </summary>
        public delegate bool SignatureValidationCallback(string filePath, out string errorMessage);

        private readonly string _workFolder;
        private readonly SignatureValidationCallback _signatureValidator;

        private static readonly TimeSpan DefaultUpdateProcessExitTimeout = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Uses the Windows Authenticode check as the validator, which always fails on other
        /// systems.
        /// </summary>
        public LiveUpdateUtils(string workFolder)
            : this(workFolder, ValidateInstallerSignature)
        {
        }

        public string InstallerExtension { get; set; } = ".exe";

        public string DownloadExtension { get; set; } = "zip";

        public string DownloadPath { get; set; } = "LiveUpdateDownloads";

        public string ExtractPath { get; set; } = "LiveUpdatePackages";

        public TimeSpan UpdateProcessExitTimeout { get; set; } = DefaultUpdateProcessExitTimeout;

        /// <summary>
        /// Being a set, it adds each argument only once, and it does not promise to keep the order
        /// in which arguments were added.
        /// </summary>
        private readonly HashSet<string> _installArgs = new()
        {
            "/quiet",
        };

        /// <summary>
        /// Set by GetLiveUpdateDownloadPath; if that was never called, an empty version is written,
        /// and both IsLiveUpdateSuccessfull overloads treat an empty file as no record.
        /// </summary>
        private string UpdateVersion = string.Empty;
        private readonly string lastUpdateInfoName = "lastUpdateInfo.txt";

        public LiveUpdateUtils(string workFolder, SignatureValidationCallback signatureValidator)
        {
            _workFolder = workFolder;
            // A null validator is rejected here, so ExecuteInternal can call it without a null
            // check.
            _signatureValidator = signatureValidator ?? throw new ArgumentNullException(nameof(signatureValidator));
        }

        private static bool ValidateInstallerSignature(string filePath, out string errorMessage)
        {
            if (!OperatingSystem.IsWindows())
            {
                errorMessage = "Signature validation is only supported on Windows.";
                return false;
            }

            return WindowsSignatureValidator.IsDigitallySigned(filePath, out errorMessage);
        }

        public void AddInstallArgs(params string[] args)
        {
            _installArgs.UnionWith(args);
        }

        /// <summary>
        /// Wraps ExecuteInternal. On a false result it appends the package path and size and
        /// deletes both the download and extract folders. Any exception becomes false with a new
        /// message that replaces whatever was collected before.
        /// </summary>
        public bool Execute(string filePath, out string errorMessage)
        {
            try
            {
                var result = ExecuteInternal(filePath, out errorMessage);
                if (!result)
                {
                    errorMessage += "\nThe download and extract folders were cleaned due to errors in the LiveUpdate process.";
                    
                    try
                    {
                        // If the package file is gone, reading its length throws before the
                        // folders are deleted, and that error is appended instead.
                        errorMessage += $"\nLiveUpdateFileData: {{FilePath: {filePath}, FileSize: {new FileInfo(filePath).Length}}}";
                        CleaFolder(DownloadPath);
                        CleaFolder(ExtractPath);
                    }
                    catch (Exception exDel)
                    {
                        errorMessage += $"\nError cleaning download and extract folders: {exDel.Message}";
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                errorMessage = "Failed to execute the installation process. Erro: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Also records the version for SaveUpdateInfoFile. Example: name "app", version "1.2"
        /// gives &lt;workFolder&gt;/LiveUpdateDownloads/app-1.2.zip.
        /// </summary>
        public string GetLiveUpdateDownloadPath(string name, string version)
        {
            UpdateVersion = version;
            return Path.Combine(_workFolder, DownloadPath, $"{name}-{version}.{DownloadExtension}");
        }

        /// <summary>
        /// If there is no record, or the record is empty, nothing happens. On a match, sucessAction
        /// runs, its exceptions are swallowed and the record is deleted. On a mismatch, the record
        /// is deleted and failAction gets the message. The comparison is exact, with no trimming.
        /// </summary>
        public void IsLiveUpdateSuccessfull(string actualVersion, Action sucessAction, Action<string> failAction = null)
        {
            var updateInfoPath = Path.Combine(_workFolder, lastUpdateInfoName);
            if (!File.Exists(updateInfoPath))
            {
                return;
            }

            var lastVersionInFile = File.ReadAllText(updateInfoPath);
            if (string.IsNullOrEmpty(lastVersionInFile))
            {
                return;
            }

            if (lastVersionInFile == actualVersion)
            {
                try
                {
                    sucessAction();
                }
                catch (Exception)
                {
                    // Nothing to do
                }
                finally
                {
                    DeleteLastUpdateInfo(updateInfoPath);
                }

                return;
            }

            DeleteLastUpdateInfo(updateInfoPath);

            if (failAction != null)
            {
                failAction("The last update was not successful. Versions are different from " + lastVersionInFile + " to " + actualVersion);
            }
        }

        /// <summary>
        /// Returns false when there is no record, returns true and deletes the record on a match,
        /// and deletes the record and throws LiveUpdateFailedException on a mismatch.
        /// </summary>
        public bool IsLiveUpdateSuccessfull(string actualVersion)
        {
            var updateInfoPath = Path.Combine(_workFolder, lastUpdateInfoName);
            if (!File.Exists(updateInfoPath))
            {
                return false;
            }

            var lastVersionInFile = File.ReadAllText(updateInfoPath);
            if (string.IsNullOrEmpty(lastVersionInFile))
            {
                return false;
            }

            // Trimming lets a record such as "1.2\n" match "1.2", which the callback overload
            // would treat as a failure.
            if (lastVersionInFile.Trim() == actualVersion)
            {
                DeleteLastUpdateInfo(updateInfoPath);
                return true;
            }

            DeleteLastUpdateInfo(updateInfoPath);

            throw new LiveUpdateFailedException("The last update was not successful. Versions are different from " + lastVersionInFile + " to " + actualVersion);
        }

        public static void DeleteLastUpdateInfo(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        private void SaveUpdateInfoFile()
        {
            File.WriteAllText(Path.Combine(_workFolder, lastUpdateInfoName), UpdateVersion);
        }

        private bool ExecuteInternal(string filePath, out string errorMessage)
        {
            errorMessage = string.Empty;

            // Keeps only the file at filePath. Because the comparison uses the exact full name,
            // filePath must be a full path in the same form, or it is deleted too.
            ClearOldDownloadFiles(filePath);

            var extractFolder = Path.Combine(_workFolder, ExtractPath);

            // Deleting the old extract folder stops an installer left from an earlier package from
            // being picked up.
            if (Directory.Exists(extractFolder))
            {
                var directoryInfo = new DirectoryInfo(extractFolder);
                directoryInfo.Delete(true);
            }

            Directory.CreateDirectory(extractFolder);
            ZipFile.ExtractToDirectory(filePath, extractFolder);

            var dir = new DirectoryInfo(extractFolder);
            var installersPath = dir.GetFiles("*" + InstallerExtension, SearchOption.AllDirectories);
            if (installersPath.Length == 0)
            {
                errorMessage = "No " + InstallerExtension + " file found. Aborting...";
                return false;
            }

            // Only the first match is used; with several installers, which one comes first depends
            // on the order GetFiles returns.
            var setupPath = installersPath[0].FullName;

            if (!OperatingSystem.IsWindows())
            {
                errorMessage = "Running the installer is only supported on Windows.";
                return false;
            }

            // The validator overwrites errorMessage; the default validator writes a success
            // sentence even when it passes, so Execute can return true with a non-empty message.
            if (!_signatureValidator(setupPath, out errorMessage))
            {
                return false;
            }

            var psi = new ProcessStartInfo
            {
                FileName = setupPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            // Blank arguments are skipped; each one is passed as a separate argument, so no
            // quoting is needed.
            foreach (var argument in _installArgs.Where(argument => !string.IsNullOrWhiteSpace(argument)))
            {
                psi.ArgumentList.Add(argument);
            }

            // The record is written before the installer starts, so it exists even if this process
            // does not outlive the install.
            SaveUpdateInfoFile();

            var proc = Process.Start(psi);
            try
            {
                if (proc == null)
                {
                    errorMessage = "Failed to start the installation process. Aborting...";
                    return false;
                }

                // Both streams are read asynchronously before waiting, so an installer that writes
                // a lot cannot block on a full pipe.
                var outputTask = proc.StandardOutput.ReadToEndAsync();
                var errorTask = proc.StandardError.ReadToEndAsync();

                if (!proc.WaitForExit(GetUpdateProcessExitTimeoutMilliseconds()))
                {
                    errorMessage = "Installation process timed out after " + FormatTimeout(UpdateProcessExitTimeout) + ".";

                    // If killing fails, the method returns at once without waiting on the output
                    // reads, which could still be open.
                    var killErrorMessage = TryKillProcess(proc);
                    if (!string.IsNullOrWhiteSpace(killErrorMessage))
                    {
                        errorMessage += "\n" + killErrorMessage;
                        return false;
                    }

                    // After the kill the pipes close, so these reads can finish and the partial
                    // output is added to the message.
                    var timedOutOutput = outputTask.GetAwaiter().GetResult();
                    var timedOutError = errorTask.GetAwaiter().GetResult();
                    errorMessage = AppendInstallerOutput(errorMessage, timedOutError, timedOutOutput);
                    return false;
                }

                var output = outputTask.GetAwaiter().GetResult();
                var error = errorTask.GetAwaiter().GetResult();

                if (proc.ExitCode != 0)
                {
                    errorMessage = $"Installation process failed with exit code {proc.ExitCode}.";
                    errorMessage = AppendInstallerOutput(errorMessage, error, output);
                    return false;
                }
                
                return true;
            }
            finally
            {
                proc?.Dispose();
            }
        }

        /// <summary>
        /// A zero or negative timeout throws, and Execute turns that into a false result. The value
        /// is rounded up, for example 1.2 ms to 2, and capped at int.MaxValue milliseconds.
        /// </summary>
        private int GetUpdateProcessExitTimeoutMilliseconds()
        {
            if (UpdateProcessExitTimeout <= TimeSpan.Zero)
            {
                throw new InvalidOperationException("Update process timeout must be greater than zero.");
            }

            return UpdateProcessExitTimeout.TotalMilliseconds > int.MaxValue
                ? int.MaxValue
                : (int)Math.Ceiling(UpdateProcessExitTimeout.TotalMilliseconds);
        }

        /// <summary>
        /// Example: 90 seconds gives "1.5 minutes", and 0.5 seconds gives "500 milliseconds".
        /// </summary>
        private static string FormatTimeout(TimeSpan timeout)
        {
            if (timeout.TotalMinutes >= 1)
            {
                return $"{timeout.TotalMinutes:0.##} minutes";
            }

            if (timeout.TotalSeconds >= 1)
            {
                return $"{timeout.TotalSeconds:0.##} seconds";
            }

            return $"{timeout.TotalMilliseconds:0.##} milliseconds";
        }

        /// <summary>
        /// Returns an empty string once the process and its child processes have ended, or an error
        /// text when killing or waiting fails.
        /// </summary>
        private static string TryKillProcess(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }

                process.WaitForExit();
                return string.Empty;
            }
            catch (Exception ex)
            {
                return "Error killing timed out installation process: " + ex.Message;
            }
        }

        private static string AppendInstallerOutput(string errorMessage, string errorOutput, string output)
        {
            if (!string.IsNullOrWhiteSpace(errorOutput))
            {
                errorMessage += "\nInstaller stderr: " + errorOutput.Trim();
            }

            if (!string.IsNullOrWhiteSpace(output))
            {
                errorMessage += "\nInstaller stdout: " + output.Trim();
            }

            return errorMessage;
        }

        /// <summary>
        /// Throws DirectoryNotFoundException when the download folder does not exist; Execute
        /// catches it as a failure.
        /// </summary>
        private void ClearOldDownloadFiles(string filePath)
        {
            var dir = new DirectoryInfo(Path.Combine(_workFolder, DownloadPath));
            foreach (var file in dir.GetFiles("*", SearchOption.AllDirectories))
            {
                if (file.FullName != filePath)
                {
                    file.Delete();
                }
            }
        }

        public void ClearOldExtractedFiles()
        {
            var dir = new DirectoryInfo(Path.Combine(_workFolder, ExtractPath));
            if (!dir.Exists)
            {
                return;
            }

            dir.Delete(true);
        }

        /// <summary>
        /// The name is relative to the work folder; a missing folder is ignored, and an existing
        /// one is deleted with all its contents.
        /// </summary>
        public void CleaFolder(string folderName)
        {
            var dir = new DirectoryInfo(Path.Combine(_workFolder, folderName));
            if (!dir.Exists)
            {
                return;
            }

            dir.Delete(true);
        }

    }
}
