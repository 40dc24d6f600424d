/*
 * Reads the device's hardware id with a configured osquery query and keeps it in the key-value
 * store. When an id stored earlier differs from the new one, it first writes a fresh tag into
 * configuration, made from an MD5 of a timestamped string. SetHardwareIdAsync drives the order:
 * query, compare and tag, then store. The comparison must see the old stored value before it is
 * overwritten.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.OsQuery;

namespace TelviVia.Agent.Core.Services
{
    public class HardwareService : IHardwareService
    {
        private readonly ServiceConfiguration _serviceConfiguration;
        private readonly IServiceConfigurationManager _serviceConfigurationManager;
        private readonly ILogger<HardwareService> _logger;
        private readonly IKvStore _kvStore;

        private readonly IInteractiveOsQueryService _osQueryService;
        
        public HardwareService(IKvStore kvStore, IInteractiveOsQueryService osQueryService, ILogger<HardwareService> logger, IServiceConfigurationManager serviceConfigurationManager)
        {
            _kvStore = kvStore;
            _osQueryService = osQueryService;
            _logger = logger;
            _serviceConfigurationManager = serviceConfigurationManager; 
            // Configuration is read once here, and the storage keys and the hardware query come
            // from this snapshot.
            _serviceConfiguration = serviceConfigurationManager.Get<ServiceConfiguration>();
        }
        public async Task<bool> SetHardwareIdAsync()
        {
            // First, get the actual hardware id
            var hardwareId = await GetHardwareIdAsync();

            // A failed query gives no id; the stored id and the tag stay as they are.
            if (hardwareId == null)
            {
                return false;
            }
            
            // Must run before the store update, since it compares against the id still stored from
            // the last run.
            CheckHardwareIdAndTag(hardwareId);
            
            //Then update the value on key-value store
            return _kvStore.AddOrUpdate(_serviceConfiguration.DataStorage.Keys.HardwareId, hardwareId, (_, _) => hardwareId);
        }

        /// <summary>
        /// Returns the first value of the first result row. It gives null when there are no rows or
        /// values, or when the query throws, and the exception is logged rather than rethrown.
        /// </summary>
        private async Task<string> GetHardwareIdAsync()
        {
            string hardwareId = null;
            try
            {
                var osQueryResults = await _osQueryService.GatherOsQueryAsync(Guid.Empty,
                    _serviceConfiguration.DataStorage.HardwareOsQuery);

                if (osQueryResults.Results != null)
                {
                    hardwareId = osQueryResults.Results.FirstOrDefault()?.Values.FirstOrDefault();
                }
                
                _logger.LogDebug("hardwareId: " + hardwareId);
                return hardwareId;
            }
            catch (Exception e)
            {
                _logger.LogException(e, "calling query: HardwareOsQuery");
            }
            return null;
        }

        private void CheckHardwareIdAndTag(string hardwareId)
        {
            var storedHardware = _kvStore.Get(_serviceConfiguration.DataStorage.Keys.HardwareId);
            // Only a previously stored string that differs counts as a change; on first run
            // nothing is stored and no tag is set.
            if (storedHardware != null && storedHardware is string && storedHardware as string != hardwareId)
            {
                //New TAG change
                var tag = CreateMd5($"Inventory_client-{DateTime.UtcNow}").ToLower();
                // The hashed string holds the current UTC time, so each detected change yields a
                // different tag.
                _serviceConfigurationManager.SetValue("IngestionConfiguration:TelrevoTag", tag);
                _logger.LogInformation("Successfully set new TAG: " + tag);
            }
        }

        /// <summary>
        /// Hashes the ASCII bytes of the input with MD5 and returns a 32-character uppercase hex
        /// string, since 16 bytes give two characters each. Non-ASCII characters become '?' before
        /// hashing.
        /// </summary>
        public static string CreateMd5(string input)
        {
            // Use input string to calculate MD5 hash
            using (var md5 = MD5.Create())
            {
                var inputBytes = Encoding.ASCII.GetBytes(input);
                var hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                var sb = new StringBuilder();
                foreach (var hashByte in hashBytes)
                {
                    // X2 pads each byte to two uppercase digits, so byte 10 becomes "0A" and not
                    // "A".
                    sb.Append(hashByte.ToString("X2"));
                }
                return sb.ToString();
            }
        }

    }
}
