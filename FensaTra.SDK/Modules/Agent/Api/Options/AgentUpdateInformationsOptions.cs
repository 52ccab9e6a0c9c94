/*
 * Holds the body of the agent-information update, and defines DynamicData, the
 * name/display-name/value triples that agents attach as extra host or hardware data.
 * AgentUpdateInformationsOptions is a smaller version of the registration body and uses the same
 * fluent setters. These include the empty-to-null parent token and the IPv4/IPv6 split into
 * comma-separated strings. A DynamicData is built either with a fixed value or with a function
 * whose result is read later by GetFunctionValue. The JsonIgnore attribute keeps that function out
 * of System.Text.Json output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json.Serialization;
using FensaTra.SDK.Common.Helpers;

namespace FensaTra.SDK.Modules.Agent.Api.Options;

/// <summary>
/// Each setter returns this, so ApiAgent.BuildAgentInformations can fill the object in a single
/// chain.
/// </summary>
internal class AgentUpdateInformationsOptions
{
    /// <summary>
    /// Unlike the other properties, this one has a public setter, so a direct assignment skips the
    /// null/empty rule in SetParentToken.
    /// </summary>
    public string ParentToken { get; set; }
    public string Version { get; private set; }
    public string SDKVersion { get; private set; }
    public string IpAddress { get; private set; }
    public string Ipv6Address { get; private set; }
    public string RamMemorySize { get; private set; }
    public string Processor { get; private set; }
    public string DiskSize { get; private set; }
    public string HostName { get; private set; }
    public Guid MachineId { get; private set; }
    public string SerialNumber { get; private set; }
    public List<DynamicData> HardwareDynamicData { get; private set; }
    public List<DynamicData> HostDynamicData { get; private set; }
    public string InstallationId { get; private set; }

    /// <summary>
    /// An empty token is stored as null, so null and "" mean the same thing.
    /// </summary>
    public AgentUpdateInformationsOptions SetParentToken(string parentToken)
    {
        if (string.IsNullOrEmpty(parentToken))
            ParentToken = null;
        else
            ParentToken = parentToken;

        return this;
    }

    public AgentUpdateInformationsOptions SetAgentVersion(string agentVersion)
    {
        Version = agentVersion;
        return this;
    }

    public AgentUpdateInformationsOptions SetSDKVersion(string sdkVersion)
    {
        SDKVersion = sdkVersion;
        return this;
    }

    /// <summary>
    /// IPv4 addresses go to IpAddress and IPv6 addresses go to Ipv6Address, each joined with ", ".
    /// A null list throws ArgumentNullException from LINQ.
    /// </summary>
    public AgentUpdateInformationsOptions SetIpAddress(List<IPAddress> ipAddresses)
    {
        var ipv4List = ipAddresses.Where(x => x.IsIPV4()).Select(x => x.ToString()).ToList();
        IpAddress = ipv4List.ConcatenateStrings(", ");

        var ipv6List = ipAddresses.Where(x => x.IsIPV6()).Select(x => x.ToString()).ToList();
        Ipv6Address = ipv6List.ConcatenateStrings(", ");
        return this;
    }

    public AgentUpdateInformationsOptions SetRamMemory(string amountOfMemory)
    {
        RamMemorySize = amountOfMemory;
        return this;
    }

    public AgentUpdateInformationsOptions SetProcessor(string processorName)
    {
        Processor = processorName;
        return this;
    }

    public AgentUpdateInformationsOptions SetDisk(string diskSize)
    {
        DiskSize = diskSize;
        return this;
    }

    /// <summary>
    /// Stores the caller's list reference itself, not a copy.
    /// </summary>
    public AgentUpdateInformationsOptions SetHostDynamicData(List<DynamicData> dynamicDataList)
    {
        HostDynamicData = dynamicDataList;
        return this;
    }

    public AgentUpdateInformationsOptions SetHardwareDynamicData(List<DynamicData> dynamicDataList)
    {
        HardwareDynamicData = dynamicDataList;
        return this;
    }

    public AgentUpdateInformationsOptions SetHostName(string hostName)
    {
        HostName = hostName;
        return this;
    }

    public AgentUpdateInformationsOptions SetMachineId(Guid machineId)
    {
        MachineId = machineId;
        return this;
    }

    public AgentUpdateInformationsOptions SetSerialNumber(string serialNumber)
    {
        SerialNumber = serialNumber;
        return this;
    }

    public AgentUpdateInformationsOptions SetInstallationId(string installationId)
    {
        InstallationId = installationId;
        return this;
    }
}

/// <summary>
/// Value holds the text that is reported. For the function-based constructor it stays null until
/// GetFunctionValue runs.
/// </summary>
public class DynamicData
{
    public string Name { get; private set; }
    public string DisplayName { get; private set; }
    public string Value { get; private set; }
    /// <summary>
    /// Function is excluded from JSON output, so only Name, DisplayName and Value reach the server.
    /// </summary>
    [JsonIgnore]
    public Func<string> Function { get; private set; }

    /// <summary>
    /// All three strings are trimmed with ?., so null stays null and " x " becomes "x".
    /// </summary>
    public DynamicData(string name, string displayName, string value)
    {
        Name = name?.Trim();
        DisplayName = displayName?.Trim();
        Value = value?.Trim();
    }

    /// <summary>
    /// Value is not set here. It must be filled by GetFunctionValue before sending, or it goes out
    /// as null.
    /// </summary>
    public DynamicData(string name, string displayName, Func<string> func)
    {
        Name = name?.Trim();
        DisplayName = displayName?.Trim();
        Function = func;
    }

    /// <summary>
    /// Runs the stored function and replaces Value with its result, which is not trimmed. When
    /// there is no function, Value is left unchanged.
    /// </summary>
    public void GetFunctionValue()
    {
        try
        {
            if (Function != null)
                Value = Function.Invoke();

        }
        catch
        {
            // Any exception from the function is swallowed, and Value is cleared rather than left
            // at its previous result.
            Value = null;
        }
    }

}
