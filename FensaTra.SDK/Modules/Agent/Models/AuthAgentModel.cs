/*
 * Reply model for agent registration, later copied into the cached auth settings.
 */
using System;

namespace FensaTra.SDK.Modules.Agent.Models;

internal class AuthAgentModel
{
    public string AgentToken { get; set; }
    public Guid ModuleId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
}
