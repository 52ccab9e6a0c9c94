/*
 * Starts, restarts or stops an agent service on Linux by running systemctl under sudo through
 * bash, and returns a Result of BusinessException or Unit. Restart and stop target the systemd
 * unit that owns the current process, which ps finds from the process ID in EnvironmentSettings.
 * Start uses the given name after a character check. Each method waits for bash to exit before it
 * reads the redirected standard error.
 */
using System;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading;
using FensaTra.SDK.Common.Exceptions;
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;
using FensaTra.SDK.Setup;

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper.ProcessHelper
{
  public class LinuxProcessHelper : IProcessCommands
  {
    public Result<BusinessException, Unit> RestartService(string serviceName)
    {
      var processId = EnvironmentSettings.Instance.GetProcessId();

      if (processId != 0)
      {
        var startInfo = new ProcessStartInfo
        {
          FileName = "/bin/bash",
          Arguments = $"-c \" sudo systemctl restart $(ps -o unit= {processId}) \"",
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true
        };

        using var restartProcess = Process.Start(startInfo);
        Result<Exception, Unit> processStarted = Result.Run(() =>
        {
          restartProcess.WaitForExit();
        });
        // The message comes from the wait failure if WaitForExit threw, and otherwise from the
        // command's standard error, which is read only after the process has exited.
        return new RestartUnhandledException(processStarted.IsFailure
         ? processStarted.Failure.Message
         : restartProcess.StandardError.ReadToEnd());
      }
      else
      {
        return new RestartUnhandledException("Failed to retrieve the current process ID to restart the agent.");
      }
    }

    public Result<BusinessException, Unit> StartService(string serviceName)
    {
      // Only letters, digits, colon, underscore, dot, at sign and hyphen may reach the bash
      // command string; a null or empty name skips this check.
      if (!string.IsNullOrEmpty(serviceName) && !Regex.IsMatch(serviceName, @"^[A-Za-z0-9:_.@-]+$"))
      {
        AgentSDK.Log.Error("Error while trying to start agent service.");
        return new StartUnhandledException("Invalid service name.");
      }

      var startInfo = new ProcessStartInfo
      {
        FileName = "/bin/bash",
        Arguments = $"-c \" sudo systemctl start {serviceName} \"",
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true
      };

      using var startProcess = Process.Start(startInfo);
      Result<Exception, Unit> processStarted = Result.Run(() =>
      {
        startProcess.WaitForExit();
      });
      // bash -c exits with the status of systemctl, so a non-zero exit code counts as a failure,
      // just as an exception while waiting does.
      if (processStarted.IsFailure || startProcess.ExitCode != 0)
      {
        AgentSDK.Log.Error("Error while trying to start agent service.");
        return new StartUnhandledException(processStarted.IsFailure
         ? processStarted.Failure.Message
         : startProcess.StandardError.ReadToEnd());
      }

      return Unit.Successful;
    }

    public Result<BusinessException, Unit> StopService(string serviceName)
    {
      var processId = EnvironmentSettings.Instance.GetProcessId();

      if (processId != 0)
      {
        var startInfo = new ProcessStartInfo
        {
          FileName = "/bin/bash",
          Arguments = $"-c \" sudo systemctl stop $(ps -o unit= {processId}) \"",
          RedirectStandardError = true,
          UseShellExecute = false,
          CreateNoWindow = true
        };

        using var stopProcess = Process.Start(startInfo);
        Result<Exception, Unit> processStarted = Result.Run(() =>
        {
          stopProcess.WaitForExit();
        });
        // Blocks the calling thread for 30 seconds after the stop command exits, before the result
        // is built.
        Thread.Sleep(TimeSpan.FromSeconds(30d));
        return new StopUnhandledException(processStarted.IsFailure
        ? processStarted.Failure.Message
        : stopProcess.StandardError.ReadToEnd());
      }
      else
      {
        return new StopUnhandledException("Failed to retrieve the current process ID to stop the agent.");
      }

    }
  }
}
