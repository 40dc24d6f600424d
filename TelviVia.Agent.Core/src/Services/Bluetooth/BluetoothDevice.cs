/*
 * Plain data holder for one Bluetooth device's name, identifiers, address, type and connection
 * state.
 */
namespace TelviVia.Agent.Core.Services.Bluetooth
{
    public class BluetoothDevice
    {
        public string Name { get; set; }

        public string DeviceId { get; set; }

        public bool IsConnected { get; set; }

        public string Type { get; set; }

        public string SerialNumber { get; set; }

        public string Address { get; set; }
    }
}
