/*
 * Answers the EnvironmentSettings queries on Windows through CIM/WMI queries against root\cimv2.
 * Each call opens a fresh local CimSession and disposes it afterwards. Most getters read one
 * property of the first instance of a Win32 class, so a missing instance or a null value throws
 * into that method's own catch, which logs and returns a fallback. The machine ID and total RAM
 * each have a second source: the registry MachineGuid and Win32_ComputerSystem respectively.
 */
using System;
using System.Linq;
using Microsoft.Management.Infrastructure;
using Microsoft.Win32;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper
{
    public class WindowsEnviromentSettingsHelper : EnvironmentSettings
    {
        /// <summary>
        /// The SMBIOS UUID comes from Win32_ComputerSystemProduct. An all-zero UUID, no instance,
        /// or a null value (InvalidOperationException or NullReferenceException) falls back to the
        /// registry. Other failures, such as a FormatException from a malformed UUID, return
        /// Guid.Empty.
        /// </summary>
        public override Guid GetMachineId() {
            try {
                using var cimSession = CimSession.Create(null);
                var machineId = Guid.Parse(cimSession.QueryInstances(@"root\cimv2", @"WQL", $"SELECT * FROM Win32_ComputerSystemProduct").FirstOrDefault()!.CimInstanceProperties["UUID"].Value.ToString());

                if (machineId == Guid.Empty) {
                    AgentSDK.Log.Warning($"Failed to obtain machine ID by CIM, the ID is empty. Trying to get machine ID by Registry.");
                    return GetMachineGuidByRegistry();
                }

                return machineId;
            } catch (Exception exception) {
                switch (exception) {
                    case InvalidOperationException:
                    case NullReferenceException:
                        AgentSDK.Log.Warning(exception, $"Failed to obtain machine ID by CIM. Trying to get machine ID by Registry.");
                        return GetMachineGuidByRegistry();
                    default:
                        AgentSDK.Log.Error(exception, "Failed to get machine ID");
                        return Guid.Empty;
                }
            }
        }

        private static Guid GetMachineGuidByRegistry() {
            RegistryView registryView;
            // The view follows the OS bitness, not the process bitness, so a 32-bit process on
            // 64-bit Windows reads the 64-bit view.
            if (!Environment.Is64BitOperatingSystem)
                registryView = RegistryView.Registry32;
            else
                registryView = RegistryView.Registry64;
            try {
                const string sRootKeyPath = "SOFTWARE\\Microsoft\\Cryptography";
                using var oBaseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
                using var oSubKey = oBaseKey.OpenSubKey(sRootKeyPath, false);

                // A missing key or value makes this dereference throw, and the catch returns
                // Guid.Empty.
                return Guid.Parse(oSubKey!.GetValue("MachineGuid").ToString());
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to get machine Guid through Windows registry");
                return Guid.Empty;
            }
        }

        public override string GetSerialNumber() {
            try {
                using var cimSession = CimSession.Create(null);
                // This reads the operating system's SerialNumber from Win32_OperatingSystem, not a
                // hardware serial. A failure returns null.
                return Convert.ToString(cimSession.QueryInstances(@"root\cimv2", @"WQL", "SELECT SerialNumber FROM Win32_OperatingSystem").FirstOrDefault()!.CimInstanceProperties["SerialNumber"].Value)?.ToString();
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to get serial number");
                return null;
            }
        }
        public override string GetRamMemoryInUse() {
            try {
                double freeMemory, totalVisibleMemory;
                using (var cimSession = CimSession.Create(null))
                {
                    var operatingSystem = cimSession.QueryInstances(@"root\cimv2", @"WQL", $"SELECT * FROM Win32_OperatingSystem").FirstOrDefault();
                    freeMemory = Convert.ToDouble(operatingSystem!.CimInstanceProperties["FreePhysicalMemory"].Value);
                    totalVisibleMemory = Convert.ToDouble(operatingSystem!.CimInstanceProperties["TotalVisibleMemorySize"].Value);
                }
                // Both properties are in KB, so the ratio needs no unit conversion. For example, a
                // total of 16000000 and 4000000 free give 75, returned as "75 %".
                var percentage = ((totalVisibleMemory - freeMemory) / totalVisibleMemory) * 100;
                return $"{Math.Round(percentage)} %";
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to retrieve the amount of RAM memory in use");
                return "Unknown";
            }
        }

        public override string GetCPUInUse() {
            try {
                double percentIdleTime;
                using (var cimSession = CimSession.Create(null)) {
                    var performance = cimSession.QueryInstances(@"root\cimv2", @"WQL", $"SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name = '_Total'").FirstOrDefault();
                    percentIdleTime = Convert.ToDouble(performance!.CimInstanceProperties["PercentIdleTime"].Value);
                }
                // The _Total instance averages all processors. The result is not rounded, so an
                // idle time of 87 gives "13 %".
                return $"{(100 - percentIdleTime) } %";
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to retrieve the amount of CPU in use");
                return "Unknown";
            }
        }

        public override string GetRamMemory() {
            var memoryString = GetRamMemoryByWMIPhysicalMemory();

            // "0 GB" comes back both on failure and when the installed modules sum to under half a
            // GB. Either case moves on to the Win32_ComputerSystem source, which returns an empty
            // string if it also fails.
            if (memoryString.Equals("0 GB"))
                memoryString = GetRamMemoryByWMIComputerSystem();

            return memoryString;
        }

        private string GetRamMemoryByWMIPhysicalMemory() {
            try {
                long totalCapacity;
                using (var cimSession = CimSession.Create(null))
                    totalCapacity = cimSession.QueryInstances(@"root\cimv2", @"WQL", @$"SELECT * FROM Win32_PhysicalMemory")
                        .Sum(x => Convert.ToInt64(x.CimInstanceProperties["Capacity"].Value));

                return $"{Math.Round(totalCapacity / 1024m / 1024m / 1024m)} GB";
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to get ram memory from the machine through the Win32_PhysicalMemory class");
                return "0 GB";
            }
        }
        private string GetRamMemoryByWMIComputerSystem() {
            try {
                long totalPhysicalMemory;
                using (var cimSession = CimSession.Create(null))
                    totalPhysicalMemory = Convert.ToInt64(cimSession.QueryInstances(@"root\cimv2", @"WQL", $"SELECT * FROM Win32_ComputerSystem").FirstOrDefault()!.CimInstanceProperties["TotalPhysicalMemory"].Value);

                // TotalPhysicalMemory can sit slightly below the installed size, for example 15.9,
                // and rounding brings it to "16 GB".
                return $"{Math.Round(totalPhysicalMemory / 1024m / 1024m / 1024m)} GB";
            } catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to get ram memory from the machine through the Win32_ComputerSystem class");
                return string.Empty;
            }
        }

        public override string GetProcessor() {
            try {
                using var cimSession = CimSession.Create(null);
                // Only the first Win32_Processor instance is read, so a multi-socket machine
                // reports one processor name.
                return cimSession.QueryInstances(@"root\cimv2", @"WQL", @$"SELECT * FROM Win32_Processor").FirstOrDefault()!.CimInstanceProperties["Name"].Value.ToString();
            }
            catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to get processor name through the Win32_Processor class.");
                return string.Empty;
            }
        }

        public override string GetOSName()
        {
            try
            {
                using var cimSession = CimSession.Create(null);
                // Overrides the base Environment.OSVersion string with the Caption property from
                // Win32_OperatingSystem.
                return cimSession.QueryInstances(@"root\cimv2", @"WQL", @$"SELECT * FROM Win32_OperatingSystem").FirstOrDefault()!.CimInstanceProperties["Caption"].Value.ToString();
            }
            catch (Exception exception)
            {
                AgentSDK.Log.Error(exception, "Failed to get operating system name through the Win32_OperatingSystem class.");
                return string.Empty;
            }
        }
    }
}
