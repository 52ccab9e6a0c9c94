/*
 * Controls a service by name. Each command reports success as Unit, or a business exception as the
 * failure, instead of throwing.
 */
using torrelio.SharedKernel.Exceptions;
using torrelioSmart.DesignPatterns.Results;

namespace FensaTra.SDK.Common.Helpers.EnviromentSettingsHelper.ProcessHelper
{
  /// <summary>
  /// Controls the agent's service on the machine.
  /// </summary>
  public interface IProcessCommands
  {
    Result<BusinessException, Unit> RestartService(string serviceName);

    Result<BusinessException, Unit> StartService(string serviceName);

    Result<BusinessException, Unit> StopService(string serviceName);
  }
}
