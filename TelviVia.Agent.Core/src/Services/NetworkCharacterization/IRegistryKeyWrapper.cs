/*
 * Wraps Microsoft.Win32 registry access behind an interface; SetRegistryKeyWrapper accepts a
 * RegistryKey, while OpenSubKey returns a raw RegistryKey.
 */
using Microsoft.Win32;

namespace TelviVia.Agent.Core.Services.NetworkCharacterization
{
    public interface IRegistryKeyWrapper
    {
        string[] GetSubKeyNames();
        RegistryKey OpenSubKey(string subKeyName);
        object GetValue(string name);
        void Close();
        void SetRegistryKeyWrapper(RegistryKey registryKey);
    }
}
