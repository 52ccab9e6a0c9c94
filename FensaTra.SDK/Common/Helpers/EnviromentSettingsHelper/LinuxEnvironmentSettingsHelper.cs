/*
 * Gathers machine facts on Linux (a machine GUID, RAM size and use, CPU load, processor model,
 * serial number) from files under /sys and /proc, and from shelling out to cat. Each public
 * override catches its own failures, logs most of them through AgentSDK.Log, and returns a
 * fallback value instead of throwing. Memory figures come from parsing /proc/meminfo through
 * ParseLineMemoryString. CPU figures come from the nested CpuInfo, whose constructor parses
 * /proc/cpuinfo and whose CpuStatus samples /proc/stat twice, one second apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper;

public class LinuxEnvironmentSettingsHelper : EnvironmentSettings
{
    /// <summary>
    /// Tries the DMI product UUID first and then /etc/machine-id, using the first that yields
    /// exactly one line. Any failure is logged and turned into Guid.Empty, so callers must treat
    /// Guid.Empty as "unknown".
    /// </summary>
    public override Guid GetMachineId()
    {
        try
        {
            String[] values = null;
            if (File.Exists("/sys/class/dmi/id/product_uuid"))
            {
                try
                {
                    values = File.ReadAllLines("/sys/class/dmi/id/product_uuid");
                }
                catch (UnauthorizedAccessException)
                {
                    // readable by root only: /etc/machine-id below
                }
            }

            // Also runs when product_uuid existed but held zero or several lines, so a malformed
            // DMI file still falls back.
            if ((values is null || values.Length != 1) && File.Exists("/etc/machine-id"))
            {
                values = File.ReadAllLines("/etc/machine-id");
            }

            if (values is not null && values.Length == 1)
            {
                // Guid.Parse also accepts the 32-hex-digit form without hyphens, and a line that
                // is not a GUID throws FormatException, which ends in Guid.Empty below.
                return Guid.Parse(values[0]);
            }
            else
            {
                throw new Exception("Invalid values to read machine Id.");
            }
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to get machine ID");
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Returns the share of RAM not available, as a whole percent followed by " %", or "Unknown" on
    /// any failure.
    /// </summary>
    public override string GetRamMemoryInUse()
    {
        try
        {
            string result = "";
            var processStartInfo = new ProcessStartInfo("cat /proc/meminfo");
            processStartInfo.FileName = "/bin/bash";
            // Setting FileName here replaces the value passed to the constructor, so the process
            // actually run is bash with "-c" and the cat command.
            processStartInfo.Arguments = "-c \"cat /proc/meminfo\"";
            processStartInfo.RedirectStandardOutput = true;
            using (Process? process = Process.Start(processStartInfo))
            {
                result = process!.StandardOutput.ReadToEnd();
            }

            string[] lines = result.Split('\n');

            var totalRam = lines.ToList().Find((l) => l.ToLower().Contains("memtotal:"));
            var ramFree = lines.ToList().Find((l) => l.ToLower().Contains("memavailable:"));

            // If either line is missing, Find returns null and ParseLineMemoryString throws, so
            // the result becomes "Unknown".
            double numTotal = ParseLineMemoryString(totalRam!);
            double numFree = ParseLineMemoryString(ramFree!);

            // For example, MemTotal 16000000 kB and MemAvailable 4000000 kB give (16000000 -
            // 4000000) / 16000000 * 100 = 75, returned as "75 %".
            double memoryInUse = (((numTotal - numFree) / numTotal) * 100);

            return $"{Math.Round(memoryInUse)} %";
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
            string result = "";
            var processStartInfo = new ProcessStartInfo("cat /proc/meminfo");
            processStartInfo.FileName = "/bin/bash";
            processStartInfo.Arguments = "-c \"cat /proc/meminfo\"";
            processStartInfo.RedirectStandardOutput = true;
            using (Process? process = Process.Start(processStartInfo))
            {
                result = process!.StandardOutput.ReadToEnd();
            }

            string[] lines = result.Split('\n');

            var totalRam = lines.ToList().Find((l) => l.ToLower().Contains("memtotal:"));

            double numTotal = ParseLineMemoryString(totalRam!);


            // /proc/meminfo reports kB, so two divisions by 1024 give GB; for example, 16314256 kB
            // is about 15.56, which rounds to "16 GB".
            return $"{Math.Round((numTotal / 1024 / 1024))} GB";
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to retrieve the amount of RAM");
            return "0 GB";
        }
    }

    /// <summary>
    /// Takes the text between the first and last space of a meminfo line. For "MemTotal:
    /// 16314256 kB", that is the run of spaces plus the number, which Trim reduces to "16314256". A
    /// line without spaces makes Substring throw.
    /// </summary>
    private double ParseLineMemoryString(string lineMemory)
    {
        int positionBegin = lineMemory.IndexOf(" ") + 1;
        int positionEnd = lineMemory.LastIndexOf(" ");

        return Convert.ToDouble(lineMemory.Substring(positionBegin, positionEnd - positionBegin).Trim());
    }

    /// <summary>
    /// Building CpuInfo reads /proc/cpuinfo, and reading CpuStatus then blocks for about one second
    /// while sampling /proc/stat; any failure yields an empty string.
    /// </summary>
    public override string GetCPUInUse()
    {
        try
        {
            var cpuInfo = new CpuInfo();
            return $"{cpuInfo.CpuStatus} %";
        }
        catch
        {
            return "";
        }
    }

    public override string GetProcessor()
    {
        try
        {
            var cpuInfo = new CpuInfo();
            return $"{cpuInfo.ModelName}";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// On Arm builds, the serial comes from the "Serial" line of /proc/cpuinfo. On all other
    /// architectures, it comes from the DMI product_serial file. Every path that finds nothing
    /// reaches the throw below, so the caller gets an empty string and a logged error.
    /// </summary>
    public override string GetSerialNumber()
    {
        try
        {
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.Arm64:
                case Architecture.Arm:

                    var outputBuilder = new StringBuilder();

                    using (var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "/usr/bin/cat",
                            Arguments = "/proc/cpuinfo",
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            RedirectStandardInput = true,
                            UseShellExecute = false
                        }
                    })
                    {
                        process.Start();
                        outputBuilder.Append(process.StandardOutput.ReadToEnd());
                    }

                    // Matches a line starting with optional spaces, "Serial", optional spaces and
                    // a colon, and captures the hex digits that follow; Multiline lets ^ match at
                    // each line of the whole output.
                    var serialRegex = new Regex(@"^\s*?Serial\s*?:\s*?\b(?<serial>[0-9a-fA-F]+)\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    var match = serialRegex.Match(outputBuilder.ToString());

                    if (match.Success)
                    {
                        return match.Groups["serial"].Value;
                    }

                    break;

                default:

                    string[] serial = null;
                    if (File.Exists("/sys/devices/virtual/dmi/id/product_serial"))
                    {
                        serial = File.ReadAllLines("/sys/devices/virtual/dmi/id/product_serial");
                    }

                    // The file must hold exactly one line; an empty or multi-line file falls
                    // through to the throw.
                    if (serial is not null && serial.Length == 1)
                    {
                        return serial[0];
                    }
                    break;
            }

            throw new Exception("Invalid values to read serial number.");
        }
        catch (Exception ex)
        {
            AgentSDK.Log.Error(ex, "Failed to get serial number");
            return "";
        }
    }

    /// <summary>
    /// Holds fields parsed from /proc/cpuinfo, filled once by the constructor, plus a live CPU load
    /// reading.
    /// </summary>
    public class CpuInfo
    {
        public string VendorId { get; set; }
        public int CpuFamily { get; set; }
        public int Model { get; set; }
        public string ModelName { get; set; }
        public int Stepping { get; set; }
        public double MHz { get; set; }
        public string CacheSize { get; set; }
        /// <summary>
        /// Not cached: every read calls ReadCpuStatus again and sleeps one second.
        /// </summary>
        public int CpuStatus => ReadCpuStatus();

        public CpuInfo()
        {
            GetValues();
        }
        /// <summary>
        /// Tests every line against every pattern and assigns the first captured group on each
        /// match. On machines that list several processors, later blocks overwrite earlier ones, so
        /// the last processor's values remain. The "model" pattern does not hit "model name" lines,
        /// because it needs only whitespace before the colon.
        /// </summary>
        public void GetValues()
        {
            string[] cpuInfoLines = File.ReadAllLines("/proc/cpuinfo");
            CpuInfoMatch[] matchs = {
            new CpuInfoMatch(@"^vendor_id\s+:\s+(.+)", (value) => VendorId = value),
            new CpuInfoMatch(@"^cpu family\s+:\s+(.+)", (value) => CpuFamily = Convert.ToInt32(value)),
            new CpuInfoMatch(@"^model\s+:\s+(.+)", (value) => Model = Convert.ToInt32(value)),
            new CpuInfoMatch(@"^model name\s+:\s+(.+)", (value) => ModelName = value.ToString()),
            new CpuInfoMatch(@"^stepping\s+:\s+(.+)", (value) => Stepping = Convert.ToInt32(value)),
            new CpuInfoMatch(@"^cpu MHz\s+:\s+(.+)", (value) => MHz = Convert.ToDouble(value)),
            new CpuInfoMatch(@"^cache size\s+:\s+(.+)", (value) => CacheSize = value),
            };

            foreach (string lineMatch in cpuInfoLines)
            {
                foreach (var matchValue in matchs)
                {
                    var match = matchValue.regex.Match(lineMatch);
                    // Group 0 is the whole match, so this is the same as match.Success.
                    if (match.Groups[0].Success)
                    {
                        var value = match.Groups[1].Value;

                        matchValue.updateValue(value);
                    }
                }
            }
        }

        // the share of one second that the processors were not idle (idle and iowait in /proc/stat's cpu line)
        public static int ReadCpuStatus()
        {
            long[] first = ReadCpuTimes();
            Thread.Sleep(TimeSpan.FromSeconds(1));
            long[] second = ReadCpuTimes();
            double total = second.Sum() - first.Sum();
            // Indexes 3 and 4 are idle and iowait. For example, sums 1000 then 1400 and
            // idle-plus-iowait 800 then 1100 give total 400 and idle 300, so (400 - 300) / 400 *
            // 100 = 25.
            double idle = second[3] + second[4] - first[3] - first[4];
            // Guards against a zero interval, where no ticks elapsed, which would otherwise divide
            // by zero.
            return total > 0 ? (int)Math.Round((total - idle) / total * 100) : 0;
        }

        // user, nice, system, idle, iowait, irq, softirq, steal: guest time is counted in user and nice already
        private static long[] ReadCpuTimes()
        {
            // The first line of /proc/stat is the aggregate "cpu" line; Skip(1) drops that label
            // and Take(8) keeps the eight counters named above.
            return File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
        }

        /// <summary>
        /// Pairs a compiled line pattern with the setter that stores its captured value on the
        /// owning CpuInfo.
        /// </summary>
        public class CpuInfoMatch
        {
            public Regex regex;
            public Action<string> updateValue;

            public CpuInfoMatch(string pattern, Action<string> update)
            {
                regex = new Regex(pattern, RegexOptions.Compiled);
                updateValue = update;
            }
        }
    }
}
