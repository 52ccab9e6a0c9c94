/*
 * Reads the executing assembly's product version and reduces it to its first major.minor.patch
 * group. For example, "2.3.1+abc123" becomes "2.3.1".
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;

namespace FensaTra.SDK.Modules.Agent.Services;

internal static class SDKService
{
    public static string GetVersion()
    {
        var assemblyVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
        var regex = new Regex(@"([0-9]+\.[0-9]+\.[0-9]+)");
        var match = regex.Match(assemblyVersion);
        if (!match.Success)
        {
            // With no three-part number, the full product version string is returned unchanged.
            return assemblyVersion;
        }
        return match.Groups[1].ToString();
    }
}
