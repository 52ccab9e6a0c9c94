/*
 * Holds the body sent when an agent registers, with fluent setters so that a builder can fill it
 * in one chain. Most properties have private setters, so values normally enter through the Set
 * methods. Some setters reshape their input rather than copying it: the parent token treats an
 * empty string as null, and the IP and MAC lists are joined into comma-separated strings. The
 * class sets no defaults, so any setter that is not called leaves its property null, or Guid.Empty
 * for MachineId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using FensaTra.SDK.Common.Helpers;
using FensaTra.SDK.Modules.Agent.Models;

namespace FensaTra.SDK.Modules.Agent.Api.Options;

/// <summary>
/// Every Set method returns the same instance, so calls can be chained in any order. A setter
/// called twice keeps only its last value.
/// </summary>
internal class AgentRegisterOptions
{
    /// <summary>
    /// This setter is public, as is Ipv6Address's, so the property can also be assigned directly
    /// and skip SetParentToken's empty-to-null rule.
    /// </summary>
    public string ParentToken { get; set; }

    public string AgentDisplayName { get; private set; }
    public string ServiceName { get; private set; }
    public string Type { get; private set; }
    public string Version { get; private set; }
    public string SDKVersion { get; private set; }
    public string ModuleName { get; private set; }
    public Guid MachineId { get; private set; }
    public string SerialNumber { get; private set; }
    public string OrganizationId { get; private set; }
    public string TenantName { get; private set; }
    public AgentDotNetVersionEnum DotNetVersion { get; private set; }
    public string HostName { get; private set; }
    public string IpAddress { get; private set; }
    public string Ipv6Address { get; set; }
    public string MacAddress { get; private set; }
    public string OS { get; private set; }
    public string HostType { get; private set; }
    public string RamMemorySize { get; private set; }
    public string Processor { get; private set; }
    public string DiskSize { get; private set; }
    public List<DynamicData> HardwareDynamicData { get; private set; }
    public List<DynamicData> HostDynamicData { get; private set; }
    public string InstallationId { get; private set; }
    public AgentRegisterOptions SetDisplayName(string agentDisplayName)
    {
        AgentDisplayName = agentDisplayName;
        return this;
    }

    public AgentRegisterOptions SetServiceName(string serviceName)
    {
        ServiceName = serviceName;
        return this;
    }

    public AgentRegisterOptions SetAgentType(string agentType)
    {
        Type = agentType;
        return this;
    }

    /// <summary>
    /// Both null and "" are stored as null, so "no parent" has a single representation.
    /// </summary>
    public AgentRegisterOptions SetParentToken(string parentToken)
    {
        if (string.IsNullOrEmpty(parentToken))
            ParentToken = null;
        else
            ParentToken = parentToken;

        return this;
    }

    public AgentRegisterOptions SetVersion(string version)
    {
        Version = version;
        return this;
    }

    public AgentRegisterOptions SetSDKVersion(string sdkVersion)
    {
        SDKVersion = sdkVersion;
        return this;
    }
    public AgentRegisterOptions SetModule(string module)
    {
        ModuleName = module;
        return this;
    }

    public AgentRegisterOptions SetOrganizationId(string organizationId)
    {
        OrganizationId = organizationId;
        return this;
    }

    public AgentRegisterOptions SetTenantName(string tenantName)
    {
        TenantName = tenantName;
        return this;
    }

    public AgentRegisterOptions SetDotNetVersion(AgentDotNetVersionEnum dotNetVersion)
    {
        DotNetVersion = dotNetVersion;
        return this;
    }

    public AgentRegisterOptions SetMachineId(Guid machineId)
    {
        MachineId = machineId;
        return this;
    }

    public AgentRegisterOptions SetSerialNumber(string serialNumber)
    {
        SerialNumber = serialNumber;
        return this;
    }

    public AgentRegisterOptions SetHostName(string hostName)
    {
        HostName = hostName;
        return this;
    }

    public AgentRegisterOptions SetIpAddress(List<IPAddress> ipAddresses)
    {
        var ipv4List = ipAddresses.Where(x => x.IsIPV4()).Select(x => x.ToString()).ToList();
        IpAddress = ipv4List.ConcatenateStrings(", ");

        var ipv6List = ipAddresses.Where(x => x.IsIPV6()).Select(x => x.ToString()).ToList();
        Ipv6Address = ipv6List.ConcatenateStrings(", ");

        return this;
    }

    /// <summary>
    /// The list is joined with ", ", so several MAC addresses reach the server as one string.
    /// </summary>
    public AgentRegisterOptions SetMacAddress(List<string> macAddresses)
    {
        MacAddress = macAddresses.ConcatenateStrings(", ");
        return this;
    }

    public AgentRegisterOptions SetOS(string os)
    {
        OS = os;
        return this;
    }

    public AgentRegisterOptions SetHostType(string hostType)
    {
        HostType = hostType;
        return this;
    }

    /// <summary>
    /// The list reference is stored as given. Changes the caller makes to that list later are
    /// visible here too.
    /// </summary>
    public AgentRegisterOptions SetHostDynamicData(List<DynamicData> dynamicDataList)
    {
        HostDynamicData = dynamicDataList;
        return this;
    }

    public AgentRegisterOptions SetRamMemory(string ramMemory)
    {
        RamMemorySize = ramMemory;
        return this;
    }

    public AgentRegisterOptions SetProcessor(string processor)
    {
        Processor = processor;
        return this;
    }

    public AgentRegisterOptions SetDisk(string disk)
    {
        DiskSize = disk;
        return this;
    }

    /// <summary>
    /// The list reference is stored as given, as with the host dynamic data.
    /// </summary>
    public AgentRegisterOptions SetHardwareDynamicData(List<DynamicData> dynamicDataList)
    {
        HardwareDynamicData = dynamicDataList;
        return this;
    }

    public AgentRegisterOptions SetInstallationId(string installationId)
    {
        InstallationId = installationId;
        return this;
    }
}
