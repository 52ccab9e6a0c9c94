/*
 * Reads machine identity and hardware details on Windows, mostly through WMI queries over a local
 * CIM session against root\cimv2, with registry reads as fallbacks. Each method opens and disposes
 * its own session. Each public getter catches its exceptions, logs through AgentSDK.Log and
 * returns a placeholder such as Guid.Empty, "Unknown", "0 GB", an empty string or null instead of
 * throwing. The machine ID and serial number fall back to the registry when WMI fails, and total
 * RAM tries the installed memory modules before the computer system total.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using Microsoft.Management.Infrastructure;
using Microsoft.Win32;
using FensaTra.SDK.Setup;
#nullable enable

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper
{
  [SupportedOSPlatform("windows")]
  public class WindowsEnvironmentSettingsHelper : EnvironmentSettings
  {
    #region WMI
    /// <summary>
    /// Checks if WMI (Windows Management Instrumentation) is working properly on the system.
    /// </summary>
    /// <remarks>
    /// This method attempts to create a CIM session and query basic system information.
    /// If the query fails or returns empty results, WMI is considered non-functional.
    /// </remarks>
    /// <returns>True if WMI is working properly, false otherwise.</returns>
    public static bool IsWMIWorking()
    {
      try
      {
        // CimSession.Create(null) opens a session to the local machine; a missing row, a missing
        // Name property and an empty name all count as WMI not working.
        using var session = CimSession.Create(null);
        var instances = session.QueryInstances("root\\cimv2", "WQL", "SELECT Name FROM Win32_ComputerSystem");
        var computerName = instances.FirstOrDefault()?.CimInstanceProperties["Name"]?.Value?.ToString();

        if (string.IsNullOrEmpty(computerName))
        {
          AgentSDK.Log?.Warning("WMI query returned empty result - WMI may be corrupted");
          return false;
        }

        AgentSDK.Log?.Debug("WMI is working properly");
        return true;
      }
      catch (Exception ex)
      {
        AgentSDK.Log?.Warning(ex, "WMI health check failed - WMI is not working properly");
        return false;
      }
    }
    #endregion

    #region Machine ID

    /// <summary>
    /// Return the the machine id
    /// </summary>
    /// <returns>Deviceid of the machine</returns>
    public override Guid GetMachineId()
    {
      try
      {
        using var session = CimSession.Create(null);
        // A missing row or a null UUID value throws NullReferenceException, which the catch below
        // routes to the registry; a value that is not a GUID throws FormatException, which ends in
        // Guid.Empty instead.
        var machineGuid = Guid.Parse(session.QueryInstances("root\\cimv2", "WQL", $"SELECT * FROM Win32_ComputerSystemProduct").FirstOrDefault().CimInstanceProperties["UUID"].Value.ToString());
        // Guid.Empty reported by WMI is treated as absent, and the registry is tried.
        if (machineGuid == Guid.Empty)
        {
          AgentSDK.Log.Warning($"Failed to obtain machine ID by CIM, the ID is empty. Trying to get machine ID by Registry.");
          return GetMachineGuidByRegistry();
        }
        return machineGuid;
      }
      catch (Exception e)
      {
        if (e is InvalidOperationException or NullReferenceException)
        {         
          AgentSDK.Log.Warning(e, $"Failed to obtain machine ID by CIM. Trying to get machine ID by Registry.");
          return GetMachineGuidByRegistry();
        }
        else
        {
          AgentSDK.Log.Error(e, $"Failed to get machine ID");
          return Guid.Empty;
        }
      }

    }
    private static Guid GetMachineGuidByRegistry()
    {
      // Picking the 64-bit view on a 64-bit OS makes a 32-bit process read the native key instead
      // of the redirected 32-bit copy.
      var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
      try
      {
        using var localMachineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
        using var cryptographyKey = localMachineKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
        // A missing key or value throws NullReferenceException here; it is caught and gives
        // Guid.Empty.
        return Guid.Parse(cryptographyKey.GetValue("MachineGuid").ToString());
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to get machine Guid through Windows registry");
        return Guid.Empty;
      }
    }
    #endregion

    #region System Infomration

    public override string GetSerialNumber()
    {
      try
      {
        using var session = CimSession.Create(null);
        return Convert.ToString(session.QueryInstances("root\\cimv2", "WQL", $"SELECT SerialNumber FROM Win32_OperatingSystem").FirstOrDefault().CimInstanceProperties["SerialNumber"].Value?.ToString());
      }
      catch (Exception e)
      {
        // Any WMI failure falls back to the registry ProductId, which gives an empty string when
        // the key or value is missing and null only if the registry read itself throws.
        try
        {
          AgentSDK.Log.Error(e, $"Failed to get serial number. Trying to get serial number from registry.");
          using var currentVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
          return currentVersionKey?.GetValue("ProductId")?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
          return null;
        }
      }
    }

    public override string GetRamMemoryInUse()
    {
      try
      {

        double availableMemory;
        double totalVisibleMemory;

        using (var session = CimSession.Create(null))
        {
          var sysInfo = session.QueryInstances("root\\cimv2", "WQL", "SELECT * FROM Win32_OperatingSystem").FirstOrDefault();
          availableMemory = Convert.ToDouble(sysInfo.CimInstanceProperties["FreePhysicalMemory"].Value);
          totalVisibleMemory = Convert.ToDouble(sysInfo.CimInstanceProperties["TotalVisibleMemorySize"].Value);
        }

        // Both properties share one unit, so their ratio works directly: with 16,000,000 total and
        // 4,000,000 free, (16,000,000 - 4,000,000) / 16,000,000 * 100 = 75, shown as "75 %".
        var percentInUse = ((totalVisibleMemory - availableMemory) / totalVisibleMemory) * 100;

        return $"{Math.Round(percentInUse)} %";
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to retrieve the amount of RAM memory in use");
        return "Unknown";
      }
    }

    public override string GetCPUInUse()
    {
      try
      {
        double percentIdleTime;
        using (var session = CimSession.Create(null))
        {
          var performanceData = session.QueryInstances("root\\cimv2", "WQL", "SELECT * FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name = '_Total'").FirstOrDefault();
          percentIdleTime = Convert.ToDouble(performanceData.CimInstanceProperties["PercentIdleTime"].Value);
        }
        // An idle time of 85 on the _Total instance gives "15 %"; unlike the RAM figure, no
        // rounding is applied.
        return $"{100 - percentIdleTime} %";
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to retrieve the amount of CPU in use");
        return "Unknown";
      }
    }

    public override string GetRamMemory()
    {
      var ram = GetRamMemoryByWMIPhysicalMemory();
      // The module query yields "0 GB" both on failure and when it returns no rows, so either case
      // retries with the computer system total. That retry returns an empty string if it fails
      // too.
      if (ram.Equals("0 GB"))
      {
        ram = GetRamMemoryByWMIComputerSystem();
      }
      return ram;
    }
    private string GetRamMemoryByWMIPhysicalMemory()
    {
      try
      {
        long totalPhysicalMemory;
        using (var session = CimSession.Create(null))
        {
          totalPhysicalMemory = session.QueryInstances("root\\cimv2", "WQL", $"SELECT * FROM Win32_PhysicalMemory")
            .Sum(x => Convert.ToInt64(x.CimInstanceProperties["Capacity"].Value));
        }

        // Capacity is in bytes: two modules of 8,589,934,592 sum to 17,179,869,184, which divided
        // by 1024 three times is 16, shown as "16 GB". Math.Round on a decimal rounds halves to
        // even, so 15.5 and 16.5 both become 16.
        return $"{Math.Round((decimal)totalPhysicalMemory / 1024 / 1024 / 1024)} GB";
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, "Failed to get ram memory from the machine through the Win32_PhysicalMemory class");
        return "0 GB";
      }
    }

    private string GetRamMemoryByWMIComputerSystem()
    {
      try
      {
        long totalPhysicalMemory;
        using (var session = CimSession.Create(null))
        {
          totalPhysicalMemory = Convert
            .ToInt64(session.QueryInstances("root\\cimv2", "WQL", $"SELECT * FROM Win32_ComputerSystem").FirstOrDefault()
              .CimInstanceProperties["TotalPhysicalMemory"].Value);
        }

        return $"{Math.Round((decimal)totalPhysicalMemory / 1024 / 1024 / 1024)} GB";
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, "Failed to get ram memory from the machine through the Win32_ComputerSystem class");
        return string.Empty;
      }
    }

    public override string GetProcessor()
    {
      try
      {
        using var session = CimSession.Create(null);
        // A missing row or a null Name value throws and is caught, so an empty string stands for
        // failure.
        return session.QueryInstances("root\\cimv2", "WQL", $"SELECT * FROM Win32_Processor").FirstOrDefault().CimInstanceProperties["Name"].Value.ToString();
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, "Failed to get processor name through the Win32_Processor class.");
        return string.Empty;
      }
    }

    public override string GetOSName()
    {
      try
      {
        using var session = CimSession.Create(null);
        return session.QueryInstances("root\\cimv2", "WQL", $"SELECT * FROM Win32_OperatingSystem").FirstOrDefault().CimInstanceProperties["Caption"].Value.ToString();
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, "Failed to get operating system name through the Win32_OperatingSystem class.");
        return string.Empty;
      }
    }

    #endregion
  }
}

#nullable disable
