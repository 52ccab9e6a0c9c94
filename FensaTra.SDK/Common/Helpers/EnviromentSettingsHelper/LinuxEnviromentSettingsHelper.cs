/*
 * Supplies Linux values for the EnvironmentSettings contract from kernel and firmware files. The
 * machine ID and serial come from DMI files or /etc/machine-id, memory comes from /proc/meminfo
 * read through a bash cat, and CPU details come from /proc/cpuinfo through the nested CpuInfo
 * parser. Each public getter catches its own exceptions and returns a fixed fallback such as
 * Guid.Empty, "Unknown", "0 GB" or an empty string. Both memory getters extract the kB figure with
 * ParseLineMemoryString.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper
{
    public class LinuxEnviromentSettingsHelper : EnvironmentSettings
    {
        public override Guid GetMachineId()
        {
            try
            {
                string[] lines = null;
                try
                {
                    lines = File.ReadAllLines("/sys/class/dmi/id/product_uuid");
                }
                catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
                {
                    // readable by root only, or missing: /etc/machine-id below
                }
                // The fallback runs when product_uuid could not be read or did not hold exactly
                // one line. This second read sits outside the inner catch, so its failure reaches
                // the outer handler and yields Guid.Empty.
                if (lines is null || lines.Length != 1)
                    lines = File.ReadAllLines("/etc/machine-id");
                // Guid.Parse accepts both the hyphenated DMI UUID and the 32-hex-digit form
                // without hyphens. Anything else throws and ends in the logged Guid.Empty path.
                if (lines is not null && lines.Length == 1)
                    return Guid.Parse(lines[0]);
                throw new Exception("Invalid values to read machine Id.");
            }
            catch (Exception exception)
            {
                AgentSDK.Log.Error(exception, "Failed to get machine ID");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Used memory is computed as MemTotal minus MemAvailable, taken as a share of MemTotal.
        /// For example, MemTotal 16000000 kB and MemAvailable 4000000 kB give 12000000 / 16000000 *
        /// 100 = 75, returned as "75 %".
        /// </summary>
        public override string GetRamMemoryInUse()
        {
            try
            {
                var result = "";

                var processInfo = new ProcessStartInfo("cat /proc/meminfo");
                processInfo.FileName = "/bin/bash";
                processInfo.Arguments = "-c \"cat /proc/meminfo\"";
                processInfo.RedirectStandardOutput = true;

                using (var process = Process.Start(processInfo)!)
                {
                    result = process.StandardOutput.ReadToEnd();
                }

                var lines = result.Split('\n');
                
                // Find returns null when a line is absent. ParseLineMemoryString then throws, and
                // the catch returns "Unknown".
                var totalMenLine = lines.ToList().Find(l => l.ToLower().Contains("memtotal:"));
                var freeMenLine = lines.ToList().Find(l => l.ToLower().Contains("memavailable:"));

                var totalMemClean = ParseLineMemoryString(totalMenLine);
                var freeMemClean = ParseLineMemoryString(freeMenLine);

                var memoryClean = (totalMemClean - freeMemClean)/totalMemClean * 100;

                return $"{Math.Round(memoryClean)} %";
            }
            catch (Exception exception)
            {
                AgentSDK.Log.Error(exception, "Failed to retrieve the amount of RAM memory in use");
                return "Unknown";
            }
        }

        /// <summary>
        /// The meminfo value is in kB, so two divisions by 1024 give GB. For example, 16318480 kB /
        /// 1024 / 1024 ≈ 15.56, which rounds to "16 GB".
        /// </summary>
        public override string GetRamMemory()
        {
            try
            {
                var result = "";

                var processInfo = new ProcessStartInfo("cat /proc/meminfo");
                processInfo.FileName = "/bin/bash";
                processInfo.Arguments = "-c \"cat /proc/meminfo\"";
                processInfo.RedirectStandardOutput = true;

                using (var process = Process.Start(processInfo)!)
                {
                    result = process.StandardOutput.ReadToEnd();
                }

                var lineMemory = result.Split('\n').ToList().Find(l => l.ToLower().Contains("memtotal:"));

                var valueClean = ParseLineMemoryString(lineMemory);

                return $"{Math.Round((valueClean / 1024f / 1024f))} GB";
            }
            catch (Exception exception)
            {
                AgentSDK.Log.Error(exception, "Failed to retrieve the amount of RAM");
                return "0 GB";
            }
        }

        /// <summary>
        /// Takes the text between the first and the last space, then trims it. For "MemTotal:
        /// 16318480 kB" the slice is the padded number, which trims to "16318480". A null line, or
        /// a line without a trailing unit, makes the slice or the conversion throw.
        /// </summary>
        private double ParseLineMemoryString(string lineMemory)
        {
            var firstIndex = lineMemory.IndexOf(" ") + 1;
            var lastIndex = lineMemory.LastIndexOf(" ");

            return Convert.ToDouble(lineMemory.Substring(firstIndex, lastIndex - firstIndex).Trim());
        }

        /// <summary>
        /// Building CpuInfo parses /proc/cpuinfo before CpuStatus is read. Any exception yields an
        /// empty string without logging.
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
                return string.Empty;
            }
        }

        public override string GetProcessor()
        {
            try
            {
                var cpu = new CpuInfo();
                // ModelName stays null when no "model name" line matched, so this returns "".
                return cpu.ModelName ?? "";
            } catch {
                return string.Empty;
            }
        }

        public override string GetSerialNumber() {
            try {
                // The serial file must hold exactly one line; otherwise the throw below routes to
                // the logged empty result.
                var lines = File.ReadAllLines("/sys/devices/virtual/dmi/id/product_serial");
                if (lines is not null && lines.Length == 1)
                    return lines[0];
                throw new Exception("Invalid values to read serial number.");
            }
            catch (Exception exception) {
                AgentSDK.Log.Error(exception, "Failed to get serial number");
                return string.Empty;
            }
        }

        /// <summary>
        /// The constructor parses /proc/cpuinfo eagerly. On multi-core machines each processor
        /// block repeats these keys, so later lines overwrite earlier ones and the properties end
        /// with the last listed processor's values.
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
            public int CpuStatus => LinuxEnvironmentSettingsHelper.CpuInfo.ReadCpuStatus();

            public CpuInfo()
            {
                this.GetValues();
            }

            public void GetValues()
            {

                var lines = System.IO.File.ReadAllLines(@"/proc/cpuinfo");
                // Each key pattern allows only whitespace between the key and the colon. That
                // keeps "^model" from matching "model name" lines and "^cpu MHz" apart from other
                // cpu keys.
                var matches = new[] { 
                    new CpuInfoMatch(@"^vendor_id\s+:\s+(.+)",  (value) => VendorId = value),
                    new CpuInfoMatch(@"^cpu family\s+:\s+(.+)",  (value) => CpuFamily = Convert.ToInt32(value)),
                    new CpuInfoMatch(@"^model\s+:\s+(.+)",  (value) => Model = Convert.ToInt32(value)),
                    new CpuInfoMatch(@"^model name\s+:\s+(.+)",  (value) => ModelName = value.ToString()),
                    new CpuInfoMatch(@"^stepping\s+:\s+(.+)",  (value) => Stepping = Convert.ToInt32(value)),
                    new CpuInfoMatch(@"^cpu MHz\s+:\s+(.+)",  (value) => MHz = Convert.ToDouble(value)),
                    new CpuInfoMatch(@"^cache size\s+:\s+(.+)",  (value) => CacheSize = value),
                };

                foreach (var line in lines)
                {
                    foreach (var match in matches)
                    {
                        var currentMatch = match.regex.Match(line);
                        // Group 1 holds the text after the colon. The numeric setters use Convert,
                        // which throws on non-numeric text, and that exception escapes the
                        // constructor to the caller's catch.
                        if (currentMatch.Groups[0].Success)
                        {
                            var value = currentMatch.Groups[1].Value;
                            match.updateValue(value);
                        }
                    }

                }



            }
            /// <summary>
            /// Pairs a compiled pattern with the setter that stores its capture. A new set is built
            /// for every CpuInfo instance.
            /// </summary>
            public class CpuInfoMatch
            {
                public CpuInfoMatch(string pattern, Action<string> update)
                {
                    this.regex = new Regex(pattern, RegexOptions.Compiled);
                    this.updateValue = update;
                }

                public Regex regex;
                public Action<string> updateValue;
            }

        }

    }
}
