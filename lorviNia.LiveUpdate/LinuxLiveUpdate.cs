/*
 * Updates a package on Linux using one of two methods, then hands the command and any proxy
 * environment to SystemdHelper.CallUpdate. If the package folder under /etc/torrelio-packages has
 * a signature file, gpg checks it against the fixed keyring and writes out the signed script,
 * which is made executable and run with "install <package>". Otherwise apt-get refreshes its
 * package lists and upgrades only that package. Proxy values come from configuration, and an
 * enabled gateway takes priority over an enabled proxy. EnsureSingleArgument rejects values with
 * whitespace, quotes or backslashes, because SystemdHelper later splits the whole command on
 * spaces.
 */
using Microsoft.Extensions.Configuration;
using lorviNia.LiveUpdate.Models;
using lorviNia.Security;
using System;
using System.Diagnostics;
using System.IO;
using System.Web;

namespace lorviNia.LiveUpdate
{
    public static class LinuxLiveUpdate
    {
        private const string GPG_KEY = "/usr/share/keyrings/torrelio.public";
        private const string APT_GET = "/usr/bin/apt-get";

        public static void Update(IConfiguration configuration, string packageName)
        {
            var updateCommand = string.Empty;
            // The package name ends up in a path and in a command line, so it is checked before
            // either is built.
            EnsureSingleArgument(packageName, nameof(packageName));
            // A leading '-' would be read as an option by apt-get or by the script instead of as a
            // package name.
            if (packageName != null && packageName.StartsWith('-'))
            {
                throw new ArgumentException("Package name must not start with '-'", nameof(packageName));
            }
            
            string packageFolder = Path.Combine("/etc/torrelio-packages/", packageName);
            var signatureFile = Path.Combine(packageFolder, "torrelio-package.sig");
            if (File.Exists(signatureFile))
            {
                if (!File.Exists(GPG_KEY))
                {
                    throw new Exception("Can not verify torrelio-package.sh because the signing key is missing");
                }

                var scriptFile = Path.Combine(packageFolder, "torrelio-package.sh");
                // Removing the old script first means the file that later runs can only be what
                // this gpg call writes.
                File.Delete(scriptFile);
                
                // --status-fd 1 sends gpg's machine-readable status lines to stdout, which is read
                // below, and --decrypt on the signed file writes its signed contents to
                // scriptFile.
                using var p = Process.Start(new ProcessStartInfo("gpg", new[] { "--no-default-keyring", "--keyring", GPG_KEY, "--status-fd", "1", "--output", scriptFile, "--decrypt", signatureFile }) { RedirectStandardOutput = true });
                var status = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Both a zero exit code and a VALIDSIG status line are required; if either is
                // missing, the script is not run.
                if (p.ExitCode != 0 || !status.Contains("[GNUPG:] VALIDSIG "))
                {
                    throw new Exception("torrelio-package.sh has a invalid signature");
                }

                // Mode 500 gives the owner read and execute permission only, so the script can run
                // but cannot be written through these permissions.
                using var p2 = Process.Start("chmod", new[] { "500", scriptFile });
                p2.WaitForExit();
                updateCommand = $"{scriptFile} install {packageName}";
            }
            else if (File.Exists(APT_GET))
            {
                using var p = Process.Start(APT_GET, "-y update");
                p.WaitForExit();
                // --only-upgrade makes apt-get upgrade a package that is already installed and
                // leave a missing package uninstalled.
                updateCommand = $"{APT_GET} install -y --only-upgrade {packageName}";
            }
            else
            {
                throw new NotSupportedException("There are no update methods available for this platform");
            }

            SystemdHelper.CallUpdate(packageName, updateCommand, GetProxyConfig(configuration));
        }

        private static string GetProxyConfig(IConfiguration configuration)
        {
            var proxySettings = configuration.GetSection("ProxySettings").Get<ProxySettings>();
            var gatewaySettings = configuration.GetSection("GatewaySettings").Get<GatewaySettings>();
            var proxyString = string.Empty;

            if (gatewaySettings is { IsEnabled: true } && !string.IsNullOrWhiteSpace(gatewaySettings.Host))
            {
                proxyString += $"{IpAddressHelper.ResolveAddressType(EnsureSingleArgument(gatewaySettings.Host, "GatewaySettings.Host"))}:{EnsureSingleArgument(gatewaySettings.Port, "GatewaySettings.Port")}";
            }
            else if (proxySettings is { IsEnabled: true } && !string.IsNullOrWhiteSpace(proxySettings.Host))
            {
                // Stored credentials are decrypted with the app data key and URL-encoded so
                // characters such as '@' or ':' cannot break the URL; for example, user "a@b"
                // becomes "a%40b@".
                if (!string.IsNullOrWhiteSpace(proxySettings.Username) && !string.IsNullOrWhiteSpace(proxySettings.Password))
                {
                    var decryptedUsername = CriptographyHelper.Decrypt(proxySettings.Username, AppDataHelper.GetAppDatakey());
                    var decryptedPassword = CriptographyHelper.Decrypt(proxySettings.Password, AppDataHelper.GetAppDatakey());
                    proxyString += $"{HttpUtility.UrlEncode(decryptedUsername)}:{HttpUtility.UrlEncode(decryptedPassword)}@";
                }
                else if (!string.IsNullOrWhiteSpace(proxySettings.Username))
                {
                    var decryptedUsername = CriptographyHelper.Decrypt(proxySettings.Username, AppDataHelper.GetAppDatakey());
                    proxyString += $"{HttpUtility.UrlEncode(decryptedUsername)}@";
                }

                proxyString += $"{IpAddressHelper.ResolveAddressType(EnsureSingleArgument(proxySettings.Host, "ProxySettings.Host"))}:{EnsureSingleArgument(proxySettings.Port, "ProxySettings.Port")}";
            }
            else
            {
                return string.Empty;
            }

            return $"--setenv=http_proxy=http://{proxyString} --setenv=https_proxy=http://{proxyString}";
        }

        /// <summary>
        /// Returns the value unchanged when it is null or contains no whitespace, quote or
        /// backslash, and throws ArgumentException naming the setting otherwise.
        /// </summary>
        private static string EnsureSingleArgument(string value, string name)
        {
            if (value == null)
            {
                return value;
            }

            foreach (var c in value)
            {
                if (char.IsWhiteSpace(c) || c == '"' || c == '\\')
                {
                    throw new ArgumentException($"{name} must not contain whitespace, quotes or backslashes", name);
                }
            }

            return value;
        }
    }

}
