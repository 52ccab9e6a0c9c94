/*
 * Gathers machine facts on macOS (a machine GUID, RAM size and use, CPU load, processor name,
 * serial number, OS name) by running system tools and parsing their text output. Every tool runs
 * through ExecuteCommand, which wraps it in bash -c and returns an empty string on failure or a
 * non-zero exit. Most getters therefore try one tool and fall back to the next when output is
 * empty or unparsable, ending in a fixed fallback such as Guid.Empty, "Unknown", "0 GB" or an
 * empty string. vm_stat parsing relies on ExtractVmStatValue, and the OS name falls back to the
 * base class.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper;

public class MacEnvironmentSettingsHelper : EnvironmentSettings
{
    /// <summary>
    /// Tries system_profiler, then ioreg, then sysctl, and returns the first value that parses as a
    /// GUID. If all three fail, the throw below is logged and Guid.Empty is returned.
    /// </summary>
    public override Guid GetMachineId()
    {
        try
        {
            // Try to get hardware UUID using system_profiler
            string result = ExecuteCommand("system_profiler", "SPHardwareDataType");
            if (!string.IsNullOrWhiteSpace(result))
            {
                var match = Regex.Match(result, @"Hardware UUID:\s*([A-Fa-f0-9\-]+)", RegexOptions.IgnoreCase);
                if (match.Success && Guid.TryParse(match.Groups[1].Value, out Guid machineId))
                {
                    return machineId;
                }
            }

            // Fallback: try ioreg command
            result = ExecuteCommand("ioreg", "-rd1 -c IOPlatformExpertDevice");
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Captures the quoted value after "IOPlatformUUID" = in ioreg's property listing,
                // allowing any spacing around the equals sign.
                var match = Regex.Match(result, @"""IOPlatformUUID""\s*=\s*""([A-Fa-f0-9\-]+)""", RegexOptions.IgnoreCase);
                if (match.Success && Guid.TryParse(match.Groups[1].Value, out Guid machineId))
                {
                    return machineId;
                }
            }

            // Another fallback: try sysctl
            result = ExecuteCommand("sysctl", "-n kern.uuid");
            if (!string.IsNullOrWhiteSpace(result))
            {
                // With -n, sysctl prints only the value, so the trimmed output must be the bare
                // UUID.
                if (Guid.TryParse(result.Trim(), out Guid machineId))
                {
                    return machineId;
                }
            }

            throw new Exception("Unable to retrieve machine UUID from system_profiler, ioreg, or sysctl.");
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to get machine ID");
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Computes used pages as active plus inactive plus wired, over total pages as free plus active
    /// plus inactive plus speculative plus wired. For example, 1000 free, 3000 active, 2000
    /// inactive, 500 speculative and 1500 wired give 6500 / 8000 = 81.25, returned as "81 %".
    /// </summary>
    public override string GetRamMemoryInUse()
    {
        try
        {
            // Use vm_stat to get memory usage
            string result = ExecuteCommand("vm_stat", "");
            if (string.IsNullOrWhiteSpace(result))
            {
                return "Unknown";
            }

            string[] lines = result.Split('\n');

            GetPageSize();

            // Parse vm_stat output - values are in pages
            long pagesFree = ExtractVmStatValue(lines, "Pages free:");
            long pagesActive = ExtractVmStatValue(lines, "Pages active:");
            long pagesInactive = ExtractVmStatValue(lines, "Pages inactive:");
            long pagesSpeculative = ExtractVmStatValue(lines, "Pages speculative:");
            long pagesWired = ExtractVmStatValue(lines, "Pages wired down:");

            // Calculate total and used pages
            long totalPages = pagesFree + pagesActive + pagesInactive + pagesSpeculative + pagesWired;
            long usedPages = pagesActive + pagesInactive + pagesWired;

            // A zero total means nothing was parsed, so no percentage is produced.
            if (totalPages > 0)
            {
                double memoryInUse = ((double)usedPages / totalPages) * 100;
                return $"{Math.Round(memoryInUse)} %";
            }

            return "Unknown";
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to retrieve the amount of RAM memory in use");
            return "Unknown";
        }
    }

    public override string GetRamMemory()
    {
        try
        {
            // Use sysctl to get total memory
            string result = ExecuteCommand("sysctl", "-n hw.memsize");
            if (!string.IsNullOrWhiteSpace(result) && long.TryParse(result.Trim(), out long totalMemoryBytes))
            {
                // hw.memsize is in bytes, so three divisions by 1024 give GB; for example,
                // 17179869184 bytes is "16 GB".
                double totalMemoryGB = Math.Round((double)totalMemoryBytes / 1024 / 1024 / 1024);
                return $"{totalMemoryGB} GB";
            }

            return "0 GB";
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to retrieve the amount of RAM");
            return "0 GB";
        }
    }

    /// <summary>
    /// Sums the user and sys percentages from one top sample. If that fails, it falls back to
    /// iostat and subtracts the idle column from 100. It returns "Unknown" when neither works.
    /// </summary>
    public override string GetCPUInUse()
    {
        try
        {
            // Try using top command first
            string result = ExecuteCommand("top", "-l 1 -n 0");
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Look for CPU usage line
                var match = Regex.Match(result, @"CPU usage:\s*([\d.]+)%\s*user,\s*([\d.]+)%\s*sys,\s*([\d.]+)%\s*idle", RegexOptions.IgnoreCase);
                if (match.Success && double.TryParse(match.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double userPercent) && double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double sysPercent))
                {
                    double cpuUsage = userPercent + sysPercent;
                    return $"{Math.Round(cpuUsage)} %";
                }
            }

            // Fallback: try iostat
            result = ExecuteCommand("iostat", "-c 1");
            if (!string.IsNullOrWhiteSpace(result))
            {
                string[] lines = result.Split('\n');
                // Picks the last line that contains "cpu" or splits into six or more fields, so
                // the newest data row is preferred over the header lines.
                var cpuLine = lines.LastOrDefault(l => l.Contains("cpu") || l.Trim().Split().Length >= 6);
                if (cpuLine != null)
                {
                    string[] values = cpuLine.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (values.Length >= 6 && double.TryParse(values[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double idlePercent))
                    {
                        // The sixth field is taken as the idle percentage; for example, an idle
                        // value of 93 gives "7 %".
                        double cpuUsage = 100 - idlePercent;
                        return $"{Math.Round(cpuUsage)} %";
                    }
                }
            }

            return "Unknown";
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to retrieve CPU usage");
            return "Unknown";
        }
    }

    /// <summary>
    /// Returns the CPU brand string from sysctl, or the "Processor Name" value from
    /// system_profiler, or an empty string.
    /// </summary>
    public override string GetProcessor()
    {
        try
        {
            // Get CPU brand string
            string result = ExecuteCommand("sysctl", "-n machdep.cpu.brand_string");
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result.Trim();
            }

            // Fallback: try system_profiler
            result = ExecuteCommand("system_profiler", "SPHardwareDataType | grep 'Processor Name' | awk -F': ' '{print $2}'");
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result.Trim();
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to get processor name");
            return string.Empty;
        }
    }

    public override string GetSerialNumber()
    {
        try
        {
            // Use system_profiler to get serial number
            string result = ExecuteCommand("system_profiler", "SPHardwareDataType");
            if (!string.IsNullOrWhiteSpace(result))
            {
                // Captures everything after "Serial Number (system):" up to the end of that line,
                // because "." does not match a newline.
                var match = Regex.Match(result, @"Serial Number \(system\):\s*(.+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }

            // Fallback: try ioreg
            result = ExecuteCommand("ioreg", "-rd1 -c IOPlatformExpertDevice");
            if (!string.IsNullOrWhiteSpace(result))
            {
                var match = Regex.Match(result, @"""IOPlatformSerialNumber""\s*=\s*""([^""]+)""", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    return match.Groups[1].Value.Trim();
                }
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to get serial number");
            return string.Empty;
        }
    }

    /// <summary>
    /// Execute a shell command and return the output
    /// </summary>
    private string ExecuteCommand(string command, string arguments)
    {
        try
        {
            var processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = "/bin/bash";
            // The command line is wrapped in double quotes inside the bash argument, so pipes and
            // quotes in the arguments are interpreted by bash.
            processStartInfo.Arguments = $"-c \"{command} {arguments}\"";
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;

            using (Process process = Process.Start(processStartInfo))
            {
                if (process != null)
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    if (process.ExitCode == 0)
                    {
                        return output;
                    }
                }
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, $"Failed to execute command: {command} {arguments}");
            return string.Empty;
        }
    }

    /// <summary>
    /// Get memory page size from the pagesize command
    /// </summary>
    private long GetPageSize()
    {
        try
        {
            string result = ExecuteCommand("pagesize", "");
            if (!string.IsNullOrWhiteSpace(result) && long.TryParse(result.Trim(), out long pageSize))
            {
                return pageSize;
            }

            // Default page size for macOS (4KB)
            return 4096;
        }
        catch
        {
            return 4096; // Default page size
        }
    }

    /// <summary>
    /// Extract numeric value from vm_stat output
    /// </summary>
    private long ExtractVmStatValue(string[] lines, string pattern)
    {
        try
        {
            string line = lines.FirstOrDefault(l => l.Contains(pattern));
            if (line != null)
            {
                // Extract number after the pattern
                var match = Regex.Match(line, @"\d+");
                if (match.Success && long.TryParse(match.Value, out long value))
                {
                    return value;
                }
            }
            return 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Get detailed macOS version information
    /// </summary>
    public override string GetOSName()
    {
        try
        {
            string result = ExecuteCommand("sw_vers", "");
            if (!string.IsNullOrWhiteSpace(result))
            {
                string[] lines = result.Split('\n');
                string productName = "";
                string productVersion = "";
                string buildVersion = "";

                foreach (string line in lines)
                {
                    if (line.StartsWith("ProductName:"))
                        productName = line.Substring("ProductName:".Length).Trim();
                    else if (line.StartsWith("ProductVersion:"))
                        productVersion = line.Substring("ProductVersion:".Length).Trim();
                    else if (line.StartsWith("BuildVersion:"))
                        buildVersion = line.Substring("BuildVersion:".Length).Trim();
                }

                // Name and version are required, but the build may be blank, which yields "(Build
                // )".
                if (!string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(productVersion))
                {
                    return $"{productName} {productVersion} (Build {buildVersion})";
                }
            }

            // Fallback to base implementation
            return base.GetOSName();
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to get macOS version information");
            return base.GetOSName();
        }
    }
}
