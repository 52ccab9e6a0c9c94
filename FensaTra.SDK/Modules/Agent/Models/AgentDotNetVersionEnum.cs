/*
 * Lists the .NET targets an agent can declare; it has one member.
 */
namespace FensaTra.SDK.Modules.Agent.Models;

public enum AgentDotNetVersionEnum
{
    NetStandard20
}
