/*
 * Runs an update command as a transient systemd unit and waits for its result. CallUpdate names
 * the unit, and CallSystemd starts it through systemd-run with --remain-after-exit so its status
 * can still be queried after the command ends. WaitForUnitExit polls the unit's SubState once a
 * second until it is no longer "running". MonitorExitCode then reads ExecMainStatus and throws on
 * any nonzero status. Errors while monitoring are written to the console and rethrown to the
 * caller.
 */
using System;
using System.Diagnostics;

namespace lorviNia.LiveUpdate
{
    public static class SystemdHelper
    {
        private const string SYSTEMCTL = "/usr/bin/systemctl";

        public static void CallUpdate(string packageName, string updateCommand, string proxyCommand)
        {
            // The seed is the current millisecond (0 to 999), so only a thousand distinct random
            // sequences exist, and two runs can produce the same unit name.
            var random = new Random(DateTime.Now.Millisecond);
            var unitName = $"liveupdate-{packageName}-{random.Next()}";

            var proc = CallSystemd(unitName, updateCommand, proxyCommand);

            MonitorExitCode(unitName, proc);
        }

        private static Process CallSystemd(string unitName, string updateCommand, string proxyCommand)
        {
         
            var startInfo = new ProcessStartInfo("/usr/bin/systemd-run");
            startInfo.ArgumentList.Add("--remain-after-exit");
            startInfo.ArgumentList.Add($"--unit={unitName}");
            foreach (var argument in $"{proxyCommand} {updateCommand}".Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                startInfo.ArgumentList.Add(argument);
            }

            var systemdRun = Process.Start(startInfo);
            // Without --wait, systemd-run's exit code shows only whether the unit could be
            // started; the command's own result is read later from ExecMainStatus.
            systemdRun.WaitForExit();

            if (systemdRun.ExitCode != 0)
            {
                throw new Exception($"Error calling systemd-run while updating. Exit code: {systemdRun.ExitCode}");
            }

            return systemdRun;
        }

        private static void MonitorExitCode(string unitName, Process updateProc)
        {
            try
            {
                WaitForUnitExit(unitName);
                var systemctl = new ProcessStartInfo();
                systemctl.FileName = SYSTEMCTL;
                // Expected output is a single line such as "ExecMainStatus=0".
                systemctl.Arguments = $"show  {unitName}  -p ExecMainStatus";
                systemctl.RedirectStandardOutput = true;
                using (var getExitCode = Process.Start(systemctl))
                {
                    getExitCode?.WaitForExit();
                    if (getExitCode?.ExitCode != 0)
                    {
                        throw new Exception($"Error getting systemd-run exit code while updating. Exit code: {updateProc.ExitCode}");
                    }

                    var exitCodeLine = getExitCode.StandardOutput.ReadLine();
                    if(String.IsNullOrWhiteSpace(exitCodeLine))
                    {
                        throw new Exception("Error getting systemd-run exit code while updating. Exit code is null");
                    }

                    // Takes the digits after the last '='; for example, "ExecMainStatus=100" gives
                    // 100, which then raises the failure exception.
                    var match = System.Text.RegularExpressions.Regex.Match(exitCodeLine, @"^.*=([0-9]+)$", System.Text.RegularExpressions.RegexOptions.ECMAScript);

                    if (!match.Success)
                    {
                        throw new Exception($"Error getting systemd-run exit code while updating. Unknown exit code");
                    }


                    var exitCode = Int32.Parse(match.Groups[1].ToString());
                    if (exitCode != 0)
                    {
                        throw new Exception($"Update script failed. Error code: {exitCode}");
                    }
                }





            }
            catch (Exception e)
            {
                Console.Write("Error while monitoring exit code: " + e.Message);
                throw;
            }
            finally
            {
                // The systemd-run process is disposed here whatever the outcome, so CallUpdate
                // does not dispose it again.
                updateProc.Dispose();
            }

        }

        private static void WaitForUnitExit(string unitName)
        {
            // with --remain-after-exit the unit stays active once its command has exited: wait until it no longer runs
            while (true)
            { 
                // --value prints only the state name, for example "running" or "exited".
                using var systemctl = Process.Start(new ProcessStartInfo(SYSTEMCTL, $"show {unitName} -p SubState --value") { RedirectStandardOutput = true });
                var subState = systemctl.StandardOutput.ReadToEnd().Trim();
                systemctl.WaitForExit();
                // Any state other than "running", or a failed systemctl call, ends the wait.
                if (systemctl.ExitCode != 0 || subState != "running")
                {
                    break;
                }
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
            }
        }
    }
}
