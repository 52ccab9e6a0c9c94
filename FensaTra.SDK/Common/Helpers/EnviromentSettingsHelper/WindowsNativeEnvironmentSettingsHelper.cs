using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Microsoft.Win32;
using FensaTra.SDK.Setup;
using Vanara.PInvoke;

#nullable enable

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper
{
  /// <summary>
  /// Reads machine facts from firmware tables, the registry, GlobalMemoryStatusEx and performance
  /// counters instead of WMI. Public getters log and return a fallback value instead of throwing.
  /// </summary>
  [SupportedOSPlatform("windows")]
  public class WindowsNativeEnvironmentSettingsHelper : EnvironmentSettings
  {
    /// <summary>
    /// SMBIOS (System Management BIOS) utility class for accessing hardware information.
    /// </summary>
    private class SmbiosHelper
    {
      /// <summary>
      /// Gets the machine unique identifier from SMBIOS data.
      /// </summary>
      /// <returns>The machine GUID.</returns>
      public Guid GetMachineId()
      {
        // `using` on a null result is allowed and disposes nothing. Otherwise the table buffer is
        // freed when this method returns, after the UUID bytes have been copied into a managed
        // array.
        using var smbiosData = GetSmbiosTable();
        if (smbiosData == null)
          return Guid.Empty;

        return ExtractSystemUuidFromSmbios(smbiosData.Value.tableBuffer, smbiosData.Value.size);
      }

      /// <summary>
      /// Retrieves the SMBIOS table from the system firmware.
      /// </summary>
      /// <returns>A SafeHandle containing the SMBIOS table buffer and its size, or null if failed.</returns>
      private SafeHandle<(IntPtr tableBuffer, uint size)>? GetSmbiosTable()
      {
        // First call to get the size of the buffer needed
        uint bufferSize = Kernel32.GetSystemFirmwareTable(
          Kernel32.FirmwareTableProviderId.RSMB,  // 'RSMB'
          0,         // TableID (always 0 for SMBIOS)
          IntPtr.Zero,  // No buffer yet, just getting size
          0);        // No size yet

        // A size of 0 means the RSMB table is unavailable, and no buffer is allocated.
        if (bufferSize == 0)
          return null;

        // Allocate memory for the SMBIOS table
        IntPtr buffer = Marshal.AllocHGlobal((int)bufferSize);

        // Second call to actually get the table data
        uint result = Kernel32.GetSystemFirmwareTable(
          Kernel32.FirmwareTableProviderId.RSMB,  // 'RSMB'
          0,                             // TableID
          buffer,                        // Our allocated buffer
          bufferSize);                   // Size of our buffer

        // The buffer is freed here because no SafeHandle owns it yet; on success, ownership passes
        // to the returned wrapper.
        if (result == 0)
        {
          Marshal.FreeHGlobal(buffer);
          return null;
        }

        // Return structured data with cleanup callback
        return new SafeHandle<(IntPtr tableBuffer, uint size)>(
            (buffer, bufferSize),
            data => Marshal.FreeHGlobal(data.tableBuffer));
      }

      /// <summary>
      /// Parses the SMBIOS structures to find the System Information structure and extract the UUID.
      /// </summary>
      /// <param name="tableBuffer">Pointer to the SMBIOS table buffer.</param>
      /// <param name="tableSize">Size of the SMBIOS table.</param>
      /// <returns>The system UUID extracted from SMBIOS, or Guid.Empty if not found.</returns>
      private Guid ExtractSystemUuidFromSmbios(IntPtr tableBuffer, uint tableSize)
      {
        // Skip the SMBIOS header
        IntPtr current = IntPtr.Add(tableBuffer, 8);
        // `remaining` counts the bytes not yet parsed. The loops below stop reading once it
        // reaches zero.
        int remaining = (int)tableSize - 8;

        // Iterate through SMBIOS structures
        while (remaining > 4) // Need at least 4 bytes for a header
        {
          // Read SMBIOS structure header
          var structure = ReadSmbiosStructureHeader(current);

          // Check if we found the System Information structure (Type 1) with valid length
          if (IsSystemInformationStructure(structure) && structure.Length >= 25)
          {
            // Length of at least 25 ensures the 16 UUID bytes, at offsets 8 through 23, lie inside
            // this structure's fixed part.
            return ReadUuidFromSystemInformation(current);
          }

          // Move to the next structure
          current = SkipToNextSmbiosStructure(current, structure.Length, ref remaining);

          // Stop if we've reached the end of the table
          if (current == IntPtr.Zero)
            break;
        }

        // Returned when no Type 1 structure with sufficient length is found before the table ends.
        return Guid.Empty;
      }

      /// <summary>
      /// Reads the SMBIOS structure header.
      /// </summary>
      private (byte Type, byte Length, ushort Handle) ReadSmbiosStructureHeader(IntPtr structurePtr)
      {
        byte type = Marshal.ReadByte(structurePtr);
        byte length = Marshal.ReadByte(structurePtr, 1);
        ushort handle = (ushort)Marshal.ReadInt16(structurePtr, 2);

        return (type, length, handle);
      }

      /// <summary>
      /// Determines if the structure is a System Information structure (Type 1).
      /// </summary>
      private bool IsSystemInformationStructure((byte Type, byte Length, ushort Handle) structure)
      {
        return structure.Type == 1;
      }

      /// <summary>
      /// Reads the UUID from the System Information structure.
      /// </summary>
      private Guid ReadUuidFromSystemInformation(IntPtr structurePtr)
      {
        // UUID is at offset 8 in the System Information structure
        byte[] uuidBytes = new byte[16];
        Marshal.Copy(IntPtr.Add(structurePtr, 8), uuidBytes, 0, 16);
        // The Guid byte-array constructor reads the first 4, 2 and 2 bytes as little-endian fields
        // and takes the last 8 in order.
        return new Guid(uuidBytes);
      }

      /// <summary>
      /// Skips to the next SMBIOS structure.
      /// </summary>
      private IntPtr SkipToNextSmbiosStructure(IntPtr current, byte structureLength, ref int remaining)
      {
        // Skip the fixed part of the structure
        current = IntPtr.Add(current, structureLength);
        remaining -= structureLength;

        // Then skip the string part (terminated by double nulls)
        while (remaining > 0)
        {
          // Example: the string section "AB\0\0" is consumed as A, B, then a null followed by a
          // second null, which leaves current on the next header. A structure with no strings ends
          // with just the two nulls.
          byte currentByte = Marshal.ReadByte(current);
          current = IntPtr.Add(current, 1);
          remaining--;

          // Check for double null termination
          if (currentByte == 0 && remaining > 0 && Marshal.ReadByte(current) == 0)
          {
            current = IntPtr.Add(current, 1);
            remaining--;
            break;
          }
        }

        // IntPtr.Zero ends the caller's loop, including when the last structure ends exactly at
        // the table end.
        return remaining <= 0 ? IntPtr.Zero : current;
      }

      /// <summary>
      /// Generic disposable wrapper for unmanaged resources.
      /// </summary>
      private class SafeHandle<T> : IDisposable
      {
        private readonly T _value;
        private readonly Action<T> _dispose;

        public SafeHandle(T value, Action<T> dispose)
        {
          _value = value;
          _dispose = dispose;
        }

        private bool _disposed = false;

        public T Value
        {
          get
          {
            // Once disposed, the wrapped pointer is never handed out again.
            if (_disposed)
              throw new ObjectDisposedException(nameof(SafeHandle<T>));
            return _value;
          }
        }

        public void Dispose()
        {
          try
          {
            if (!_disposed)
            {
              _dispose(_value);
              // The flag is set only after the callback returns. If the callback throws, the error
              // is ignored and the flag stays false, so a later Dispose calls it again.
              _disposed = true;
            }
          }
          catch (Exception)
          {
            // Ignore any exceptions during disposal during shutdown
          }
        }
      }
    }



    #region Machine Id

    /// <summary>
    /// Retrieves the machine's unique identifier (UUID) from SMBIOS data.
    /// </summary>
    /// <remarks>
    /// This method attempts to obtain the machine's UUID through:
    /// 1. SMBIOS (System Management BIOS) firmware table
    /// 2. Returns Guid.Empty if it fails
    /// </remarks>
    /// <returns>The machine's UUID or Guid.Empty if it cannot be retrieved</returns>
    public override Guid GetMachineId()
    {
      try
      {
        var helper = new SmbiosHelper();
        // Any failure gives Guid.Empty; this helper has no registry or WMI fallback.
        return helper.GetMachineId();
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to get machine ID through native SMBIOS");
        return Guid.Empty;
      }
    }
    #endregion

    #region System Infomration
    public override string? GetSerialNumber()
    {
      try
      {
        using var currentVersionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        // Returns null, not an empty string, when the key or the value is missing.
        return currentVersionKey?.GetValue("ProductId")?.ToString();
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to get serial number through native registry");
        return null;
      }
    }

    public override string GetRamMemoryInUse()
    {
      try
      {
        var memStatus = Kernel32.MEMORYSTATUSEX.Default;

        // A false return falls through to "Unknown" without logging.
        if (Kernel32.GlobalMemoryStatusEx(ref memStatus))
        {
          // The unit does not affect the ratio; dividing by 1024 only matches the KB figures the
          // WMI helpers use. A 16 GiB total with 4 GiB available gives 75 %.
          double availableMemory = memStatus.ullAvailPhys / (1024.0); // Convert to KB
          double totalVisibleMemory = memStatus.ullTotalPhys / (1024.0); // Convert to KB

          var percentInUse = ((totalVisibleMemory - availableMemory) / totalVisibleMemory) * 100;

          return $"{Math.Round(percentInUse)} %";
        }
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to get RAM usage through native API");
      }

      return "Unknown";
    }

    public override string GetRamMemory()
    {
      try
      {
        var memStatus = Kernel32.MEMORYSTATUSEX.Default;

        if (Kernel32.GlobalMemoryStatusEx(ref memStatus))
        {
          long totalPhysicalMemory = (long)memStatus.ullTotalPhys;
          // Decimal division keeps the fraction before rounding, and halves round to even.
          // 17,179,869,184 bytes give 16 GB.
          return $"{Math.Round((decimal)totalPhysicalMemory / 1024 / 1024 / 1024)} GB";
        }
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to get total RAM through native API");
      }

      // Returned both when the API reports failure and when it throws.
      return "0 GB";
    }

    public override string GetCPUInUse()
    {
      try
      {
        using var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
        cpuCounter.NextValue(); // First sample is always 0
        // The reading is an average over this interval, so the call blocks its caller for about
        // one second.
        Thread.Sleep(1000); // Wait for a second for more accurate reading
        float cpuUsage = cpuCounter.NextValue();
        return $"{Math.Round(cpuUsage)} %";
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, $"Failed to get CPU usage through native performance counter");
      }

      return "Unknown";
    }

    public override string GetProcessor()
    {
      try
      {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // Only the first processor's key is read. A missing key or value returns null, not
        // string.Empty.
        return key?.GetValue("ProcessorNameString")?.ToString()?.Trim();
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, "Failed to get processor name through native registry");
      }

      return string.Empty;
    }

    public override string GetOSName()
    {
      try
      {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        if (key == null)
          return string.Empty;


        // A missing or non-numeric CurrentBuild skips the Windows 11 check. The name then only
        // gains the "Microsoft " prefix, so "Windows 10 Pro" becomes "Microsoft Windows 10 Pro".
        var currentBuild = key.GetValue("CurrentBuild")?.ToString();
        var productName = key.GetValue("ProductName")?.ToString();

        if (string.IsNullOrEmpty(productName))
          return string.Empty;

        // Check if this is Windows 11 (build 22000 or later) and ProductName says Windows 10
        if (int.TryParse(currentBuild, out int buildNumber) && buildNumber >= 22000)
        {
          // Names on these builds that start with neither "Windows 10" nor "Windows 11" fall
          // through to the general prefixing below.
          if (productName.StartsWith("Windows 10"))
          {
            // Windows 11 has edition suffix appended (after the build number)
            // e.g., "Windows 10 Enterprise" on a Windows 11 build should become "Microsoft Windows 11 Enterprise"
            var editionSuffix = productName.Substring("Windows 10".Length).Trim();
            return string.IsNullOrEmpty(editionSuffix)
                ? "Microsoft Windows 11"
                : $"Microsoft Windows 11 {editionSuffix}";
          }
          else if (productName.StartsWith("Windows 11"))
          {
            // Already correctly shows Windows 11
            return productName.StartsWith("Microsoft") ? productName : $"Microsoft {productName}";
          }
        }

        // Handle all other cases and format consistently
        return productName.StartsWith("Microsoft") ? productName : $"Microsoft {productName}";
      }
      catch (Exception e)
      {
        AgentSDK.Log.Error(e, "Failed to get OS name through native registry");
      }

      return string.Empty;
    }

    #endregion
  }
}

#nullable disable
