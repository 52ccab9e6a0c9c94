/*
 * Works out where the shared settings folder and the key file sit on each operating system, and
 * loads the encryption key text from that file. When DOTNET_ENVIRONMENT is Development, it returns
 * a built-in key instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace lorviNia.Security
{
    public static class AppDataHelper
    {
        public static string? SharedSettingsFolder
        {
            get
            {
                // On Windows the folder sits under the system directory's config/systemprofile
                // roaming appdata. On every other platform it is the fixed /etc path.
                return RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                    ? Path.Combine(Environment.SystemDirectory, "config", "systemprofile", "appdata", "Roaming", "TORRELIO")
                    : Path.Combine("/etc/orbix/");
            }
        }

        public static string EncryptionKeysPath => Path.Combine(SharedSettingsFolder!, "data");

        public static string AppSettings => Path.Combine(SharedSettingsFolder!, "appsettings.json");

        public static string? GetAppDatakey()
        {
            string result = string.Empty;
            string filePath = EncryptionKeysPath;
            try
            {
                string envDevelopment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")!;
                // The comparison is ordinal and case-sensitive, so only the exact value
                // Development skips the file read. The null test covers an unset variable.
                if (envDevelopment != null && envDevelopment.Equals("Development"))
                    return DefaultKey;

                // The whole file content is returned unchanged. Any read failure is written to the
                // console and rethrown as is.
                result = File.ReadAllText(filePath);
            }
            catch (Exception e)
            {
                Console.BackgroundColor = ConsoleColor.DarkRed;
                Console.WriteLine("Error: couldn't get key from " + filePath);
                Console.WriteLine($"Reason: {e}");
                Console.ResetColor();
                throw;
            }
            return result;
        }

        private const string DefaultKey = "<BASE64_DEVELOPMENT_KEY>";
    }
}
