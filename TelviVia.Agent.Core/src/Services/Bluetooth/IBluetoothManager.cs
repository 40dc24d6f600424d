/*
 * Declares one asynchronous query that returns a list of BluetoothDevice values.
 */
namespace TelviVia.Agent.Core.Services.Bluetooth
{
    public interface IBluetoothManager
    {
        Task<List<BluetoothDevice>> GetBluetoothDevices();
    }
}
