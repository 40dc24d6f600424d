/*
 * Declares an interface-type lookup by identifier and a random MAC address check, plus flag values
 * for device characteristics.
 */
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Services.NetworkCharacterization
{
    /// <summary>
    /// The values are distinct powers of two (1, 4, 8), so they can be tested with a bitwise AND.
    /// </summary>
    internal enum DeviceCharacteristics
    {
        NcfVirtual = 0x0001,
        NcfPhysical = 0x0004,
        NcfHidden = 0x0008,
    }

    public interface INetworkCharacterizationService
    {
        Task<NetworkTypeEnum> GetInterfaceType(string interfaceIdentifier);
        bool HasAnyInterfaceWithRandomMacAddress();
    }
}
