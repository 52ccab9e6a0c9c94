/*
 * Runs environment-settings collectors and prints what they gather to the console.
 * TestEnvironmentSettings chooses by platform. On Windows it runs two helper implementations
 * through the same collector, reports an empty result as a failed test, and compares their line
 * lists. On other platforms it runs the shared EnvironmentSettings.Instance and prints its header
 * and lines. TestEnvironmentSettingsInternal returns the header text separately from the data
 * lines, so the implementation type name stays out of the lists being compared.
 */
namespace FensaTra.SDK.Tests;

using FensaTra.SDK.Common.Helpers;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

public class EnvironmentTest
{
    private static (string, List<string>) TestEnvironmentSettingsInternal(EnvironmentSettings environmentSettings)
    {
        StringBuilder stringBuilder = new StringBuilder();
        List<string> list = new List<string>();

        stringBuilder.AppendLine("Testing EnvironmentSettings...");
        stringBuilder.AppendLine("Current OS: " + RuntimeInformation.OSDescription);
        stringBuilder.AppendLine($"Platform: {RuntimeInformation.OSArchitecture}");

        stringBuilder.AppendLine(new string('=', 50));

        try
        {
            stringBuilder.AppendLine("Implementation Type: " + environmentSettings.GetType().Name);
            stringBuilder.AppendLine();

            stringBuilder.AppendLine("Collecting Environment Data:");
            // Each entry carries its own label, so the lines that differ between implementations
            // stay readable. The order of these calls fixes the order that SequenceEqual checks.
            list.Add("CPU in Use: " + environmentSettings.GetCPUInUse());
            list.Add($"Machine ID: {environmentSettings.GetMachineId()}");
            list.Add("Serial Number: " + (environmentSettings.GetSerialNumber() ?? "Not Available"));
            list.Add("Processor: " + environmentSettings.GetProcessor());
            list.Add("RAM Memory: " + environmentSettings.GetRamMemory());
            list.Add("RAM Memory in Use: " + environmentSettings.GetRamMemoryInUse());
            list.Add("OS Name: " + environmentSettings.GetOSName());
            list.Add("Disk: " + environmentSettings.GetDisk());
            list.Add("Disk in Use: " + environmentSettings.GetDiskInUse());
            list.Add($"Process ID: {environmentSettings.GetProcessId()}");

            List<IPAddress> ipAddresses = environmentSettings.GetIpAddress();
            list.Add("IP Addresses: " + string.Join(", ", ipAddresses));

            List<string> macAddresses = environmentSettings.GetMacAddress();
            list.Add("MAC Addresses: " + string.Join(", ", macAddresses));

            // This trailing entry is identical for every implementation, so it never appears among
            // the differences, but it still counts toward list length.
            list.Add(Environment.NewLine);

            return (stringBuilder.ToString(), list);
        }
        catch (Exception ex)
        {
            // Any exception discards the lines already collected and returns an empty string and
            // an empty list. Callers read a count of zero as failure.
            Console.WriteLine("Error during environment data collection: " + ex.Message);
            Console.WriteLine("Stack Trace: " + ex.StackTrace);
            return (string.Empty, []);
        }
    }

    public static void TestEnvironmentSettings()
    {
        Console.WriteLine("Colleting " + RuntimeInformation.OSDescription + " EnvironmentSettings");

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            (string strWmi, List<string> fromWmi) = TestEnvironmentSettingsInternal(new FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper.WindowsEnvironmentSettingsHelper());
            if (fromWmi.Count == 0)
            {
                Console.WriteLine("Windows WMI Environment Settings test failed.");
            }

            (string strWinNative, List<string> fromWinNative) = TestEnvironmentSettingsInternal(new FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper.WindowsNativeEnvironmentSettingsHelper());
            if (fromWinNative.Count == 0)
            {
                Console.WriteLine("Windows Native Environment Settings test failed.");
            }

            // SequenceEqual requires the same count and order. If both collectors failed, the two
            // empty lists match, so the "same results" message prints with no data.
            if (fromWinNative.SequenceEqual(fromWmi))
            {
                Console.WriteLine("Windows Native and WMI Environment Settings returned the same results.");
                Console.WriteLine(string.Join(Environment.NewLine, fromWinNative));
            }
            else
            {
                // Except works as a set difference, so duplicate lines collapse. A value that
                // differs shows up in both lists, for example "Processor: X" in one and
                // "Processor: Y" in the other.
                List<string> diffWinNative = fromWinNative.Except(fromWmi).ToList();
                List<string> diffWmi = fromWmi.Except(fromWinNative).ToList();
                Console.WriteLine($"Windows Native and WMI Environment Settings returned different results. \n\nDifferences(WinNative): {string.Join(", ", diffWinNative)}\nDifferences(WinWmi)   : {string.Join(", ", diffWmi)}\n");
                Console.WriteLine(string.Join(Environment.NewLine, fromWinNative));
            }
        }
        else
        {
            // No comparison is made here. The header and lines are printed together, and nothing
            // prints beyond an empty line if collection threw.
            var outEnvironmentSettings = TestEnvironmentSettingsInternal(EnvironmentSettings.Instance);
            Console.WriteLine(outEnvironmentSettings.Item1 + string.Join(Environment.NewLine, outEnvironmentSettings.Item2));
        }
    }
}
