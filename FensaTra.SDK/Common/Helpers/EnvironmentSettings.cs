/*
 * Defines the per-platform host information contract and hands out one process-wide instance,
 * chosen by operating system at first use. Hardware queries that differ by platform are abstract.
 * Disk size, process ID, network addresses and OS name have shared defaults built on .NET APIs,
 * each logging and returning a fallback on failure. Service start, stop and restart calls are
 * forwarded to one static process-command helper.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper;
using FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper.ProcessHelper;
using FensaTra.SDK.Setup;
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Common.Helpers {
    public abstract class EnvironmentSettings {
        private static EnvironmentSettings _instance = null;
        private static object _padlock = new object();
        
        /// <summary>
        /// Every access takes the lock, and the platform is resolved once. On Windows the CIM-based
        /// helper is used only if WMI answers; otherwise a native helper is used. An unsupported
        /// platform throws and leaves _instance null, so each later access throws again.
        /// </summary>
        public static EnvironmentSettings Instance {
            get {
                lock (_padlock) {
                    if (_instance is null) {
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                            _instance = WindowsEnvironmentSettingsHelper.IsWMIWorking()
                                ? new WindowsEnvironmentSettingsHelper()
                                : new WindowsNativeEnvironmentSettingsHelper();
                        } else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) {
                            _instance = new LinuxEnvironmentSettingsHelper();
                        } else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) {
                            _instance = new MacEnvironmentSettingsHelper();
                        } else {
                            throw new PlatformNotSupportedException(message: "Unknown OSPlatform, OSDescription: " + RuntimeInformation.OSDescription);
                        }

                        return _instance;
                    }

                    return _instance;
                }
            }
        }

        public abstract Guid GetMachineId();

        public abstract string GetSerialNumber();


        public virtual string GetDisk() {
            double totalSize = 0;
            try {
                foreach (var driveInfo in DriveInfo.GetDrives()) {
                    // The drive is the one whose root matches the root of the application's base
                    // directory. If no drive matches, totalSize stays 0 and the result is "0 GB".
                    if (driveInfo.RootDirectory.Name.Equals(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory))) {
                        totalSize = Convert.ToInt64(driveInfo.TotalSize);
                        break;
                    }
                }

                // Divides bytes by 1024 three times. For example, 512110190592 bytes ≈ 476.9,
                // which rounds to "477 GB".
                var totalGigabytes =
                    Math.Round(totalSize / 1024f / 1024f / 1024f);
                return $"{totalGigabytes} GB";
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to retrieve the total size of disk in use");
                return "Unknown";
            }
        }

        public abstract string GetRamMemory();


        public abstract string GetRamMemoryInUse();

        public virtual string GetDiskInUse() {
            double totalSize = 0;
            double availableSize = 0;
            try {
                foreach (var driveInfo in DriveInfo.GetDrives()) {
                    if (driveInfo.RootDirectory.Name.Equals(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory))) {
                        totalSize = Convert.ToInt64(driveInfo.TotalSize);
                        availableSize = Convert.ToInt64(driveInfo.TotalFreeSpace);
                        break;
                    }
                }

                // The value is used space in GB, not a percentage. For example, 500 GB total with
                // 200 GB free gives "300 GB". TotalFreeSpace counts all free space, including
                // space beyond the current user's quota.
                var memoryPercentageInGigabytes =
                    Math.Round((totalSize - availableSize) / 1024f / 1024f / 1024f);
                return $"{memoryPercentageInGigabytes} GB";
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to retrieve the amount of disk in use");
                return "Unknown";
            }
        }

        public virtual int GetProcessId() {
            try {
                return global::System.Diagnostics.Process.GetCurrentProcess().Id;
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to retrieve the current process ID.");
                // Zero is returned on failure, so callers cannot tell it from a real ID without
                // checking logs.
                return 0;
            }
        }

        public abstract string GetCPUInUse();

        public abstract string GetProcessor();

        public virtual System.Collections.Generic.List<IPAddress> GetIpAddress() {
            try {
                // Both address getters return an empty list on failure rather than null.
                return NetworkAdaptersHelper.NetworkAdapter.IPAddress;
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to retrieve the network IP address.");
                return new System.Collections.Generic.List<IPAddress>();
            }
        }

        public virtual System.Collections.Generic.List<string> GetMacAddress() {
            try {
                return NetworkAdaptersHelper.NetworkAdapter.MacAddress;
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to retrieve the mac address.");
                return new System.Collections.Generic.List<string>();
            }
        }

        public virtual string GetOSName() => Environment.OSVersion.VersionString;

        // service control is done through the only process helper there is, LinuxProcessHelper
        private static readonly IProcessCommands _processCommands = new LinuxProcessHelper();

        /// <summary>
        /// The three service methods pass the name straight through and return the helper's Result
        /// unchanged. This layer adds no logging or catching.
        /// </summary>
        public Result<BusinessException, Unit> RestartService(string serviceName) => _processCommands.RestartService(serviceName);

        public Result<BusinessException, Unit> StartService(string serviceName) => _processCommands.StartService(serviceName);

        public Result<BusinessException, Unit> StopService(string serviceName) => _processCommands.StopService(serviceName);

    }
}
