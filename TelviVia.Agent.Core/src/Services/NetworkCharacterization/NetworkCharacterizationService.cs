using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Services.OsQuery;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Services.NetworkCharacterization;

/// <summary>
/// Network characterization class.
/// </summary>
public class NetworkCharacterizationService : INetworkCharacterizationService
{
    /// <summary>
    /// The registry path where the network configuration is stored for Windows.
    /// </summary>
    private const string RegistryPath = @"System\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002BE10318}";

    /// <summary>
    /// The registry path where random mac configuration is stored for Windows.
    /// </summary>
    private const string RandomMacRegistryPath = @"Software\Microsoft\WlanSvc\Interfaces";

    /// <summary>
    /// The name of the key in the registry that contains the driver info of the interface.
    /// </summary>
    private const string DriverDescKeyName = "DriverDesc";

    /// <summary>
    /// The name of the key in the registry that contains the type of the interface.
    /// </summary>
    private const string CharacteristicsKeyName = "Characteristics";

    /// <summary>
    /// The name of the key in the registry that contains the identifier of the interface.
    /// </summary>
    private const string NetworkIdentifierKeyName = "NetCfgInstanceId";

    /// <summary>
    /// The name of the key in the registry that holds the random mac state of the interface (wlan).
    /// </summary>
    private const string RandomMacKeyName = "RandomMacState";

    /// <summary>
    /// The interface type column name in the query result for Unix or Mac.
    /// </summary>
    private const string InterfaceTypeColumnName = "INTERFACE_TYPE";

    /// <summary>
    /// The name (or identifier) column name in the query result for Unix or Mac.
    /// </summary>
    private const string InterfaceNameColumnName = "NAME";

    /// <summary>
    /// The folder name to be ignored in registry.
    /// </summary>
    private const string UnallowedFolder = "Properties";

    /// <summary>
    /// The OSQuery service.
    /// </summary>
    private readonly IInteractiveOsQueryService _osQueryService;

    /// <summary>
    /// The logger.
    /// </summary>
    private readonly ILogger<NetworkCharacterizationService> _logger;

    /// <summary>
    /// The service configuration.
    /// </summary>
    private readonly ServiceConfiguration _serviceConfiguration;

    /// <summary>
    /// The platform manager service.
    /// </summary>
    private readonly IPlatformManager _platformManager;

    /// <summary>
    /// The registry wrapper.
    /// </summary>
    private IRegistryKeyWrapper _registryKeyWrapper;

    /// <summary>
    /// The registry subkey wrapper.
    /// </summary>
    private IRegistryKeyWrapper _subRegistryKeyWrapper;

    /// <summary>
    /// Initializes a new instance of the <see cref="NetworkCharacterizationService"/> class.
    /// </summary>
    /// <param name="osQueryService">The OSQuery service.</param>
    /// <param name="logger">The logger.</param>
    /// <param name="serviceConfigurationManager">THe service configuration manager.</param>
    /// <param name="registryKeyWrapper">The wrapper to access the registry.</param>
    /// <param name="subRegistryKeyWrapper">The wrapper to access the subregistry.</param>
    /// <param name="platformManager">The platform manager service.</param>
    public NetworkCharacterizationService(
        IInteractiveOsQueryService osQueryService,
        ILogger<NetworkCharacterizationService> logger,
        IServiceConfigurationManager serviceConfigurationManager,
        IRegistryKeyWrapper registryKeyWrapper,
        IRegistryKeyWrapper subRegistryKeyWrapper,
        IPlatformManager platformManager)
    {
        _osQueryService = osQueryService;
        _logger = logger;
        _serviceConfiguration = serviceConfigurationManager.Get<ServiceConfiguration>();
        _registryKeyWrapper = registryKeyWrapper;
        _subRegistryKeyWrapper = subRegistryKeyWrapper;
        _platformManager = platformManager;
    }

    /// <summary>
    /// Checks the interface type.
    /// </summary>
    /// <param name="interfaceIdentifier">The interface identifier.</param>
    /// <returns>The network type If it is physical, virtual or all unknown.</returns>
    public async Task<NetworkTypeEnum> GetInterfaceType(string interfaceIdentifier)
    {
        if (_platformManager.IsWindows())
        {
            // Unknown is returned when the identifier matches no entry, when the registry cannot
            // be read, or when an exception occurs.
            NetworkTypeEnum returnTypeValue = NetworkTypeEnum.Unknown;
            try
            {
                List<NetworkCharacteristics>? networkCharacteristicsList = LoadNetworkCharacteristics();
                if (networkCharacteristicsList is not null)
                {
                    foreach (NetworkCharacteristics networkCharacteristic in networkCharacteristicsList)
                    {
                        // The comparison is ordinal and case-sensitive. The first entry with a
                        // matching identifier wins, and entries with a null identifier are
                        // skipped.
                        if (networkCharacteristic.Identifier is not null && networkCharacteristic.Identifier.Equals(interfaceIdentifier))
                        {
                            returnTypeValue = networkCharacteristic.Type;
                            break;
                        }
                    }
                }
            }
            catch (Exception unknownException)
            {
                _logger.LogException(unknownException);
            }

            return returnTypeValue;
        }
        else
        {
            var resultTypeValue = NetworkTypeEnum.Unknown;

            // The only way to check if the interface is physical (or virtual) is by using OSQuery.
            try
            {
                // Guid.Empty is passed as the query identifier. The query text comes from
                // configuration and must return INTERFACE_TYPE and NAME columns.
                OsQueryResult? osQueryResult = await _osQueryService.GatherOsQueryAsync(Guid.Empty, _serviceConfiguration.NetworkCharacterization.InterfaceAddressesOsQuery);
                // A null result throws here, and the catch below turns that into Unknown.
                if (osQueryResult!.Results is not null)
                {
                    foreach (Dictionary<string, string> osQueryRow in osQueryResult.Results)
                    {
                        // A missing column leaves its variable null. A missing name then throws in
                        // the comparison below, and that exception ends the search for every
                        // remaining row.
                        osQueryRow.TryGetValue(InterfaceTypeColumnName, out string? interfaceType);
                        osQueryRow.TryGetValue(InterfaceNameColumnName, out string? interfaceName);

                        if (interfaceName!.Equals(interfaceIdentifier))
                        {
                            // The type text must match the enum member name exactly, such as
                            // "Physical" or "Virtual". Any other value gives Unknown for that
                            // interface.
                            if (interfaceType!.Equals(NetworkTypeEnum.Physical.ToString()))
                            {
                                return NetworkTypeEnum.Physical;
                            }
                            else if (interfaceType.Equals(NetworkTypeEnum.Virtual.ToString()))
                            {
                                return NetworkTypeEnum.Virtual;
                            }
                            else
                            {
                                return NetworkTypeEnum.Unknown;
                            }
                        }
                    }
                }
            }
            catch (Exception unknownException)
            {
                _logger.LogException(unknownException, $"calling query: {nameof(_serviceConfiguration.NetworkCharacterization.InterfaceAddressesOsQuery)}");
            }

            return resultTypeValue;
        }
    }

    /// <summary>
    /// Checks whether any wireless interface uses a random mac address.
    /// </summary>
    /// <returns>True if random mac is in use. False otherwise.</returns>
    public bool HasAnyInterfaceWithRandomMacAddress()
    {
        if (!_platformManager.IsWindows())
        {
            _logger.LogWarning("This code is only supported in Windows");
            return false;
        }

        // Opened read-only from the local machine hive. This key is never disposed directly; its
        // wrapper is closed on each exit path.
        RegistryKey randomMacKey = Registry.LocalMachine.OpenSubKey(RandomMacRegistryPath);
        if (randomMacKey is null)
        {
            _logger.LogError("Unable to open registry key {0}", RandomMacRegistryPath);
            return false;
        }

        // The wrapper field is shared with LoadNetworkCharacteristics and re-pointed on each call,
        // so concurrent calls on one instance would interfere with each other.
        _registryKeyWrapper.SetRegistryKeyWrapper(randomMacKey);
        string[] allSubKeyNames = _registryKeyWrapper.GetSubKeyNames();
        foreach (string subKeyName in allSubKeyNames)
        {
            try
            {
                RegistryKey subKey = _registryKeyWrapper.OpenSubKey(subKeyName);

                // Load the random mac key
                if (subKey is not null)
                {
                    _subRegistryKeyWrapper.SetRegistryKeyWrapper(subKey);
                    object randomMacValue = _subRegistryKeyWrapper.GetValue(RandomMacKeyName);
                    // The subkey is closed before its value is inspected, because the value has
                    // already been copied out.
                    _subRegistryKeyWrapper.Close();

                    // Is random mac enabled?
                    if (randomMacValue is not null && ((byte[])randomMacValue)[0] == 1)
                    {
                        // The first interface found with random MAC ends the scan early, so the
                        // root wrapper is closed here as well.
                        _registryKeyWrapper.Close();
                        return true;
                    }
                }
            }
            catch (SecurityException accessDeniedException)
            {
                // Only access-denied errors are swallowed, one subkey at a time, so the scan goes
                // on with the next interface.
                _logger.LogException(accessDeniedException);
            }
        }

        // Close the reader
        _registryKeyWrapper.Close();

        // Default
        return false;
    }

    /// <summary>
    /// Loads the network characteristics (configuration).
    /// </summary>
    /// <returns>The list of characteristics.</returns>
    private List<NetworkCharacteristics>? LoadNetworkCharacteristics()
    {
        if (!_platformManager.IsWindows())
        {
            _logger.LogWarning("This code is only supported in Windows");
            return null;
        }

        // Each numbered subkey under this network adapter class key describes one adapter.
        RegistryKey networkKey = Registry.LocalMachine.OpenSubKey(RegistryPath);
        if (networkKey is null)
        {
            _logger.LogError("Unable to open registry key {0}", RegistryPath);
            return null;
        }

        _registryKeyWrapper.SetRegistryKeyWrapper(networkKey);
        List<NetworkCharacteristics> networkCharacteristicsList = new List<NetworkCharacteristics>();

        string[] allSubKeyNames = _registryKeyWrapper.GetSubKeyNames();
        foreach (string subKeyName in allSubKeyNames)
        {
            try
            {
                // Omit this folder
                if (UnallowedFolder.Equals(subKeyName))
                {
                    continue;
                }

                RegistryKey subKey = _registryKeyWrapper.OpenSubKey(subKeyName);
                if (subKey is not null)
                {
                    // Load the driver info key
                    _subRegistryKeyWrapper.SetRegistryKeyWrapper(subKey);
                    object driverDescRegistryValue = _subRegistryKeyWrapper.GetValue(DriverDescKeyName);
                    object netCfgInstanceIdRegistryValue = _subRegistryKeyWrapper.GetValue(NetworkIdentifierKeyName);
                    object characteristicsKeyRegistryValue = _subRegistryKeyWrapper.GetValue(CharacteristicsKeyName);

                    // Entries with no description or no Characteristics are left out of the list.
                    // A missing NetCfgInstanceId is still added with a null identifier, which
                    // GetInterfaceType skips.
                    if (driverDescRegistryValue is not null && characteristicsKeyRegistryValue is not null)
                    {
                        // Probably virtual
                        bool isVirtual = (Convert.ToUInt32(characteristicsKeyRegistryValue) & (uint)DeviceCharacteristics.NcfVirtual) != 0;

                        // Probably physical
                        bool isPhysical = (Convert.ToUInt32(characteristicsKeyRegistryValue) & (uint)DeviceCharacteristics.NcfPhysical) != 0;

                        NetworkTypeEnum type = NetworkTypeEnum.Unknown;
                        // When both bits are set, virtual wins. When neither is set, the type
                        // stays Unknown.
                        if (isVirtual)
                        {
                            type = NetworkTypeEnum.Virtual;
                        }
                        else if (isPhysical)
                        {
                            type = NetworkTypeEnum.Physical;
                        }

                        // Add to the list
                        networkCharacteristicsList.Add(
                            new NetworkCharacteristics(
                                (string)netCfgInstanceIdRegistryValue,
                                (string)driverDescRegistryValue,
                                type));
                    }

                    // Close the wrapper
                    _subRegistryKeyWrapper.Close();
                }
            }
            catch (SecurityException accessDeniedException)
            {
                _logger.LogException(accessDeniedException);
            }
        }

        // Close the reader
        networkKey.Close();

        // Done
        return networkCharacteristicsList;
    }
}
