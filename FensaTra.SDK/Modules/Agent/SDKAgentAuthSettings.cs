/*
 * Holds an agent's token, module id and client credentials, together with the organization, tenant
 * and machine they were issued for. It can check whether the credentials are complete and whether
 * the stored identity differs from current values.
 */
using System;

namespace FensaTra.SDK.Modules.Agent
{
    public class SDKAgentAuthSettings
    {
        public string AgentToken { get; set; }
        public Guid? ModuleId { get; set; }

        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public string OrganizationId { get; set; }
        public string TenantName { get; set; }
        public Guid MachineId { get; set; }

        public bool AuthSettingsIsComplete()
        {
            // Only the token, module id and client id and secret count towards completeness;
            // organization, tenant and machine id are not checked.
            return !string.IsNullOrEmpty(AgentToken) && ModuleId.HasValue && !string.IsNullOrEmpty(ClientId) && !string.IsNullOrEmpty(ClientSecret);
        }

        public bool ClientSettingsHasChanged(string organizationId, string tenantName)
        {
            return OrganizationId != organizationId || TenantName != tenantName;
        }

        public bool MachineIdHasChanged(Guid currentMachineId)
        {
            return currentMachineId != MachineId;
        }
    }
}
