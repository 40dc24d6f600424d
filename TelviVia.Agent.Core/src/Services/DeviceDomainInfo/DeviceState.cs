/*
 * Holds a device's Azure AD, enterprise and domain join flags plus its domain and tenant names.
 */
namespace TelviVia.Agent.Core.Services.DeviceDomainInfo
{
    public class DeviceState
    {
        public bool AzureAdJoined { get; set; }
        public bool EnterpriseJoined { get; set; }
        public bool DomainJoined { get; set; }
        public string DomainName { get; set; }
        public string TenantName { get; set; }
    }
}
